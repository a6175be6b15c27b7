/*
 * Shares one recorded file by making a fresh token and short code and building the sender page's
 * config with ICE servers and time-limited TURN credentials. It then starts a loopback listener on
 * a free port and points the WebView2 at that listener's sender URL. The page fetches the file
 * back from the same listener and streams it. Every state or progress line the page posts returns
 * through OnMessage and leaves as a Status event via Emit. Share calls Stop first, so a new share
 * replaces any earlier listener, token and page, and Stop tears them down and clears the link.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace clippy.Core;

/// <summary>
/// WebRTC file sharing. A loopback HTTP server on 127.0.0.1 serves a tiny sender page and the
/// exact file; the WebView2 loads that page. The page registers a short code with the signaling
/// server over a WebSocket, sends an SDP offer when a receiver joins, takes the answer and streams
/// the file over an ordered WebRTC DataChannel (STUN/TURN). The file bytes flow peer to peer.
/// </summary>
public sealed class SharingService
{
    private readonly AppSettings _s;
    private readonly WebView2 _view;
    private TcpListener? _listener;
    /// <summary>
    /// Cancelled by Stop to end the accept loop and any file copies that were handed this token.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// _token is a 32-hex-digit GUID that every loopback request path must contain; _filePath is
    /// what /file streams and _senderHtml is what /sender returns; Stop clears all three.
    /// </summary>
    private string? _token, _filePath, _senderHtml;
    /// <summary>
    /// Set once the WebMessageReceived handler is attached, so later shares reuse that one
    /// subscription instead of adding another; Stop leaves it attached.
    /// </summary>
    private bool _hooked;

    /// <summary>
    /// __CFG__ is replaced by a JSON object, which is valid as a JavaScript literal, and each tell
    /// call posts a JSON message whose s field is the state. The script sends the fetched body in
    /// 16 KiB messages and pauses while more than 4 MiB is buffered, until bufferedamountlow fires
    /// at the 256 KiB threshold. It reports progress only when the running total crosses a 1 MiB
    /// boundary: going from 1,000,000 to 1,100,000 bytes moves the value under &gt;&gt;&gt; 20 from
    /// 0 to 1, so one progress message goes out.
    /// </summary>
    private const string SenderPage =
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>clippy-share</title></head><body><script>\n" +
        "const CFG = __CFG__;\n" +
        "function tell(o){ try{ window.chrome.webview.postMessage(JSON.stringify(o)); }catch(e){} }\n" +
        "let ws, pc, dc;\n" +
        "function go(){\n" +
        "  ws = new WebSocket(CFG.signalUrl);\n" +
        "  ws.onopen = ()=>{ ws.send(JSON.stringify({type:'register', code:CFG.code, info:{name:CFG.name,size:CFG.size,mime:CFG.mime,iceServers:CFG.iceServers}})); tell({s:'registered'}); };\n" +
        "  ws.onmessage = async (ev)=>{\n" +
        "    let m; try{ m=JSON.parse(ev.data); }catch{ return; }\n" +
        "    if(m.type==='peer'){ await negotiate(); }\n" +
        "    else if(m.type==='answer'){ try{ await pc.setRemoteDescription(m.sdp); }catch(e){ tell({s:'error',msg:'answer: '+e.message}); } }\n" +
        "    else if(m.type==='ice'){ try{ await pc.addIceCandidate(m.candidate); }catch(e){} }\n" +
        "    else if(m.type==='bye'||m.type==='error'){ tell({s:'ended', msg:m.msg||m.type}); }\n" +
        "  };\n" +
        "  ws.onclose = ()=> tell({s:'ended', msg:'signaling closed'});\n" +
        "  ws.onerror = ()=> tell({s:'error', msg:'signaling error'});\n" +
        "}\n" +
        "async function negotiate(){\n" +
        "  try{\n" +
        "    pc = new RTCPeerConnection({iceServers:CFG.iceServers});\n" +
        "    pc.onicecandidate = (e)=>{ if(e.candidate) ws.send(JSON.stringify({type:'ice', candidate:e.candidate})); };\n" +
        "    pc.onconnectionstatechange = ()=>{ if(pc.connectionState==='failed'||pc.connectionState==='disconnected') tell({s:'ended',msg:'peer '+pc.connectionState}); };\n" +
        "    dc = pc.createDataChannel('file', {ordered:true});\n" +
        "    dc.binaryType='arraybuffer';\n" +
        "    dc.bufferedAmountLowThreshold = 262144;\n" +
        "    let sent=0;\n" +
        "    dc.onopen = async ()=>{\n" +
        "      tell({s:'connected'});\n" +
        "      try{\n" +
        "        tell({s:'progress', sent:0, total:CFG.size, msg:'fetching '+CFG.fileUrl});\n" +
        "        const resp = await fetch(CFG.fileUrl);\n" +
        "        tell({s:'progress', sent:0, total:CFG.size, msg:'fetch '+resp.status+' cl='+resp.headers.get('content-length')});\n" +
        "        if(!resp.ok){ tell({s:'error', msg:'fetch status '+resp.status}); return; }\n" +
        "        const reader = resp.body.getReader();\n" +
        "        const CHUNK = 16 * 1024; // WebRTC data-channel safe max message size\n" +
        "        let first=true;\n" +
        "        while(true){\n" +
        "          const {done,value} = await reader.read();\n" +
        "          if(done) break;\n" +
        "          if(first){ first=false; tell({s:'progress', sent:value.byteLength, total:CFG.size, msg:'first chunk '+value.byteLength}); }\n" +
        "          for(let off=0; off<value.byteLength; off+=CHUNK){\n" +
        "            while(dc.bufferedAmount > 4*1024*1024){ await new Promise(r=>dc.addEventListener('bufferedamountlow', r, {once:true})); }\n" +
        "            dc.send(value.subarray(off, Math.min(off+CHUNK, value.byteLength)));\n" +
        "          }\n" +
        "          sent += value.byteLength;\n" +
        "          if((sent >>> 20) !== ((sent-value.byteLength) >>> 20)) tell({s:'progress', sent, total:CFG.size});\n" +
        "        }\n" +
        "        tell({s:'sent', sent, total:CFG.size});\n" +
        "      }catch(err){ tell({s:'error', msg:'stream: '+err.message}); }\n" +
        "    };\n" +
        "    dc.onclose = ()=> tell({s:'ended', msg:'channel closed'});\n" +
        "    dc.onerror = ()=> tell({s:'error', msg:'channel error'});\n" +
        "    const offer = await pc.createOffer();\n" +
        "    await pc.setLocalDescription(offer);\n" +
        "    ws.send(JSON.stringify({type:'offer', sdp:offer}));\n" +
        "  }catch(err){ tell({s:'error', msg:'negotiate: '+err.message}); }\n" +
        "}\n" +
        "go();\n" +
        "</script></body></html>";

    /// <summary>
    /// Becomes true only when Share reaches navigation; an early return or exception leaves it
    /// false, as Stop set it.
    /// </summary>
    public bool IsSharing { get; private set; }
    public string? CurrentLink { get; private set; }
    /// <summary>
    /// Raised from Emit, both for host-side states (sharing, stopped, error) and for every state
    /// the page posts.
    /// </summary>
    public event EventHandler<ShareStatus>? Status;

    public SharingService(AppSettings settings, WebView2 view) { _s = settings; _view = view; }

    public void Share(string filePath)
    {
        // Clears any previous share first, so the old token stops matching and the old listener
        // closes before the new one opens.
        Stop();
        try
        {
            _filePath = filePath;
            _token = Guid.NewGuid().ToString("N");
            var fi = new FileInfo(filePath);
            // The credentials expire two hours after this call, and the same pair serves both TURN
            // transports.
            var (un, pw) = TurnCredentials(_s.TurnSharedSecret, TimeSpan.FromHours(2));
            const string stun = "stun:stun.l.google.com:19302";
            string turnUrl = _s.TurnUrl;
            // ICE list handed to RTCPeerConnection on the page: the STUN entry needs no
            // credentials, and each TURN entry carries the generated username and credential.
            var ice = new object[] {
                new { urls = stun },
                new { urls = turnUrl + "?transport=udp", username = un, credential = pw },
                new { urls = turnUrl + "?transport=tcp", username = un, credential = pw }
            };
            // NewCode runs once, and the same code feeds the link and hostCfg below, so the link
            // the receiver opens matches the code the page registers.
            var cfg = new { signalUrl = _s.SignalUrl, code = NewCode(), name = fi.Name, size = fi.Length, mime = "video/mp4", iceServers = ice };
            // A trailing slash on the base URL is trimmed, so exactly one slash comes before d/
            // and the code.
            CurrentLink = _s.ShareBaseUrl.TrimEnd('/') + "/d/" + cfg.code;
            // This first page has no fileUrl because the port is not known yet; the version built
            // below replaces it before the WebView navigates.
            _senderHtml = SenderPage.Replace("__CFG__", JsonSerializer.Serialize(cfg));
            AutoClipEngine.Log($"share: code={cfg.code} link={CurrentLink}");

            _cts = new CancellationTokenSource();
            // Port 0 lets the OS pick a free loopback port, which is read back from LocalEndpoint
            // on the next lines.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Started without awaiting, so Share carries on while connections are accepted in the
            // background until _cts is cancelled.
            _ = ServeLoopAsync(_cts.Token);

            // The token in the path lets this request pass ServeOneAsync's token check, and the
            // /file suffix selects the file branch.
            string fileUrl = $"http://127.0.0.1:{port}/{_token}/file";
            var hostCfg = new { signalUrl = _s.SignalUrl, code = cfg.code, name = fi.Name, size = fi.Length, mime = "video/mp4", iceServers = ice, fileUrl };
            _senderHtml = SenderPage.Replace("__CFG__", JsonSerializer.Serialize(hostCfg));
            AutoClipEngine.Log($"share: code={hostCfg.code} link={CurrentLink} fileUrl={fileUrl}");

            // Without a CoreWebView2 an error is emitted and IsSharing stays false, while the
            // listener started above keeps running until the next Stop.
            if (_view.CoreWebView2 == null) { Emit("error", "sharing engine not ready"); return; }
            if (!_hooked) { _view.CoreWebView2.WebMessageReceived += OnMessage; _hooked = true; }
            // Loading the sender page runs its script, which registers the code with the signaling
            // server.
            _view.CoreWebView2.Navigate($"http://127.0.0.1:{port}/{_token}/sender");

            IsSharing = true;
            // The link is passed here directly; Emit would otherwise fall back to CurrentLink.
            Emit("sharing", link: CurrentLink);
        }
        catch (Exception ex) { Emit("error", ex.Message); }
    }

    public void Stop()
    {
        // Navigating away unloads the sender page, which ends its script together with its
        // signaling socket and peer connection.
        try { _view.CoreWebView2?.Navigate("about:blank"); } catch { }
        try { _cts?.Cancel(); } catch { }
        // Stopping the listener makes a pending AcceptTcpClientAsync throw, which ServeLoopAsync
        // treats as the end of the loop.
        try { _listener?.Stop(); } catch { }
        _cts = null; _listener = null; _filePath = null; _token = null; _senderHtml = null;
        // Stopped is emitted only on a real transition, so the Stop at the start of Share stays
        // silent when nothing was being shared.
        var wasSharing = IsSharing;
        IsSharing = false; CurrentLink = null;
        if (wasSharing) Emit("stopped");
    }

    // ---- loopback file server: serves the sender page + the exact file ----
    private async Task ServeLoopAsync(CancellationToken ct)
    {
        // Each accepted client is handed off without awaiting, so a long file copy does not hold
        // up other requests.
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            // Any accept failure, including cancellation or a stopped listener, ends the loop.
            try { c = await _listener!.AcceptTcpClientAsync(ct); } catch { break; }
            _ = ServeOneAsync(c, ct);
        }
    }

    private async Task ServeOneAsync(TcpClient c, CancellationToken ct)
    {
        // This handler reads only the request line, ignores the method and headers, answers once
        // and closes the connection. Failures are swallowed, and the finally block closes the
        // client in every case.
        try
        {
            using var stream = c.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, leaveOpen: true);
            var reqLine = await reader.ReadLineAsync(ct);
            if (string.IsNullOrEmpty(reqLine)) return;
            // Example: GET /abc/file HTTP/1.1 splits into GET, /abc/file and HTTP/1.1, so the path
            // is /abc/file; a line with no space falls back to /.
            string path = reqLine.Split(' ').Length > 1 ? reqLine.Split(' ')[1] : "/";
            var token = _token ?? "<none>";
            // A path without the current token gets 403 before the suffix routing below runs.
            if (!path.Contains(token)) { await WriteAsync(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", ct); return; }

            // Routing checks only the suffix, so any path that contains the token and ends in
            // /sender gets the page.
            if (path.EndsWith("/sender"))
            {
                var html = Encoding.UTF8.GetBytes(_senderHtml ?? "<html>no share active</html>");
                await WriteAsync(stream, $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {html.Length}\r\nConnection: close\r\n\r\n", ct);
                await stream.WriteAsync(html, ct);
            }
            else if (path.EndsWith("/file") && _filePath != null)
            {
                // The length is read when the request arrives and sent as Content-Length;
                // Accept-Ranges none tells the client that byte ranges are not offered.
                long len = new FileInfo(_filePath).Length;
                await WriteAsync(stream, $"HTTP/1.1 200 OK\r\nContent-Type: video/mp4\r\nContent-Length: {len}\r\nAccept-Ranges: none\r\nConnection: close\r\n\r\n", ct);
                // These share flags let other handles keep reading, writing or deleting the file
                // while it is streamed.
                await using (var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    await fs.CopyToAsync(stream, ct);
            }
            else await WriteAsync(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", ct);
        }
        catch { }
        finally { try { c.Close(); } catch { } }
    }

    /// <summary>
    /// Status lines and headers are written as UTF-8 bytes; the text here is ASCII, so the bytes
    /// equal the characters.
    /// </summary>
    private static async Task WriteAsync(Stream s, string text, CancellationToken ct) =>
        await s.WriteAsync(Encoding.UTF8.GetBytes(text), ct);

    /// <summary>
    /// Turns each posted page message into a Status event: s becomes the state, msg, sent and total
    /// are copied when present, and absent fields give null or 0.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? raw;
        // A message posted as a non-string makes TryGetWebMessageAsString throw, so that message
        // is dropped.
        try { raw = e.TryGetWebMessageAsString(); } catch { return; }
        if (string.IsNullOrWhiteSpace(raw)) return;
        try
        {
            using var d = JsonDocument.Parse(raw);
            var root = d.RootElement;
            var st = root.TryGetProperty("s", out var sv) ? sv.GetString() ?? "" : "";
            // A non-numeric sent or total, or a non-string s or msg, throws inside the try, so the
            // whole message is dropped.
            Emit(
                st,
                msg: root.TryGetProperty("msg", out var m) ? m.GetString() : null,
                sent: root.TryGetProperty("sent", out var se) ? se.GetInt64() : 0,
                total: root.TryGetProperty("total", out var to) ? to.GetInt64() : 0);
        }
        catch { }
    }

    /// <summary>
    /// Every status passes through here, so each is logged and then raised with CurrentLink unless
    /// a link is given.
    /// </summary>
    private void Emit(string state, string? msg = null, string? link = null, long sent = 0, long total = 0)
    {
        AutoClipEngine.Log($"share: {state} {msg ?? ""} sent={sent}/{total}");
        Status?.Invoke(this, new ShareStatus { State = state, Msg = msg, Link = link ?? CurrentLink, Sent = sent, Total = total });
    }

    /// <summary>Time-limited TURN REST credentials.</summary>
    private static (string user, string cred) TurnCredentials(string secret, TimeSpan ttl)
    {
        // Example: at 1,000,000 Unix seconds with the two-hour ttl the expiry is 1,007,200, and
        // that number becomes the username.
        long expiry = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)ttl.TotalSeconds;
        string user = expiry.ToString();
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secret));
        // The credential is the Base64 HMAC-SHA1 of that username keyed by the shared secret, so a
        // TURN server holding the same secret can recompute and compare it.
        string cred = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(user)));
        return (user, cred);
    }

    private static string NewCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new StringBuilder();
        // Five draws from the 32-symbol alphabet, which leaves out I, O, 0 and 1, give 32^5 =
        // 33,554,432 possible codes, each symbol picked by a cryptographic RNG.
        for (int i = 0; i < 5; i++) sb.Append(alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]);
        return sb.ToString();
    }
}
