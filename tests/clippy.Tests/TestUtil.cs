/*
 * Test helpers. TempDir makes a fresh unique folder per call. Settings points the clip and buffer
 * folders into it and turns desktop audio off before normalizing. WaitUntil polls a condition, and
 * Server answers HTTP on a free loopback port through a handler.
 */
using System.Net;
using System.Net.Sockets;
using clippy.Core;

namespace clippy.Tests;

/// <summary>Temporary folders, settings that point into them, waiting, and a loopback HTTP server.</summary>
internal static class TestUtil
{
    public static string TempDir()
    {
        // A hyphen-free GUID gives each call its own folder; nothing here deletes them.
        var d = Path.Combine(Path.GetTempPath(), "clippy-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static AppSettings Settings(string dir)
    {
        // CaptureDesktopAudio is true by default, so it is set false here, before FillDefaults
        // fills the rest.
        var s = new AppSettings { SaveFolder = Path.Combine(dir, "clips"), BufferDir = Path.Combine(dir, "buffer"), CaptureDesktopAudio = false };
        s.FillDefaults();
        return s;
    }

    public static string Ffmpeg() => FfmpegLocator.Find() ?? throw new InvalidOperationException("ffmpeg is not installed");

    public static async Task<bool> WaitUntil(Func<bool> done, int ms = 10000)
    {
        // Checks every 50 ms until done is true or ms is reached. ms counts 50 ms steps, so slow
        // delays can stretch the real wait. The final call reports the state after the loop.
        for (int t = 0; t < ms && !done(); t += 50) await Task.Delay(50);
        return done();
    }

    /// <summary>Serves every request on 127.0.0.1 with the handler's (status, body) until disposed.</summary>
    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }
        public int Port { get; }

        public Server(Func<HttpListenerRequest, (int status, string body)> handler)
        {
            // Binding to port 0 makes the OS choose a free port, which is released again so
            // HttpListener can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{Port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The accept loop runs in the background and writes each handler result as UTF-8.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once the listener is closed, and that ends the loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    // Requests are handled one at a time, in this loop.
                    var (status, body) = handler(ctx.Request);
                    ctx.Response.StatusCode = status;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener ends the accept loop through the exception above.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
