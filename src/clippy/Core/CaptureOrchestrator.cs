using System.Diagnostics;
using NAudio.Wave;

// NAudio 3 marks WasapiLoopbackCapture obsolete in favour of its recorder builder; it still
// captures the default render device's loopback, which is all this needs.
#pragma warning disable CS0618

namespace clippy.Core;

/// <summary>What SaveClipAsync wrote.</summary>
public sealed class ClipSavedEventArgs : EventArgs
{
    public string FileName { get; init; } = "";
    public long SizeBytes { get; init; }
    public TimeSpan ApproxDuration { get; init; }
}

/// <summary>
/// The replay buffer: one ffmpeg records the display into short rolling MPEG-TS segments in
/// BufferDir, and SaveClipAsync joins the newest of them into an .mp4 in SaveFolder.
/// </summary>
public sealed class CaptureOrchestrator : IDisposable
{
    private const int SegmentSeconds = 2;
    private readonly AppSettings _s;
    private readonly string _ffmpeg;
    private readonly EncoderOption _encoder;
    private Process? _proc;
    private WasapiLoopbackCapture? _loopback;
    private CancellationTokenSource? _pumpCts;
    private string _lastMessage = "";

    public CaptureOrchestrator(AppSettings settings, string ffmpegPath, EncoderOption encoder)
    {
        _s = settings; _ffmpeg = ffmpegPath; _encoder = encoder;
    }

    public ClipperState State { get; private set; } = ClipperState.Idle;
    public DateTime? ArmedSince { get; private set; }
    public event EventHandler<ClipperState>? StateChanged;
    public event EventHandler<ClipSavedEventArgs>? ClipSaved;
    public event EventHandler<string>? ErrorOccurred;

    private int SegmentCount => (int)Math.Ceiling(_s.BufferLengthSeconds / (double)SegmentSeconds) + 1;

    /// <summary>Starts ffmpeg with the current settings: Arming, then Armed once it records.</summary>
    public void Start()
    {
        if (State is ClipperState.Arming or ClipperState.Armed or ClipperState.Saving) return;
        SetState(ClipperState.Arming);
        try
        {
            Directory.CreateDirectory(_s.BufferDir);
            // Segments of an earlier run would otherwise be joined into the next clip.
            foreach (var f in Directory.GetFiles(_s.BufferDir, "seg*.ts")) File.Delete(f);

            WaveFormat? desktop = null;
            if (_s.CaptureDesktopAudio)
            {
                // ffmpeg has no loopback input on Windows: WASAPI loopback is fed to its stdin.
                _loopback = new WasapiLoopbackCapture();
                desktop = _loopback.WaveFormat;
            }
            var psi = new ProcessStartInfo(_ffmpeg)
            {
                RedirectStandardError = true, RedirectStandardInput = desktop != null, CreateNoWindow = true
            };
            foreach (var a in BuildArgs(desktop)) psi.ArgumentList.Add(a);
            AutoClipEngine.Log("capture: ffmpeg " + string.Join(' ', psi.ArgumentList));
            _lastMessage = "";
            var p = Process.Start(psi)!;
            _proc = p;
            _ = WatchAsync(p);
            if (_loopback != null) StartDesktopAudio(_loopback, p.StandardInput.BaseStream);
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    internal List<string> BuildArgs(WaveFormat? desktop)
    {
        var a = new List<string>
        {
            "-hide_banner", "-loglevel", "warning", "-stats", "-y",
            // Desktop duplication of one display; output 0 is the primary display.
            "-f", "lavfi", "-i", $"ddagrab=output_idx={_s.CaptureDisplayIndex}:framerate={_s.Framerate},hwdownload,format=bgra"
        };
        if (desktop is null) a.Insert(0, "-nostdin");
        var audioInputs = new List<string>();
        if (_s.CaptureAudio && !string.IsNullOrWhiteSpace(_s.AudioDevice))
        {
            a.AddRange(new[] { "-thread_queue_size", "1024", "-f", "dshow", "-i", "audio=" + _s.AudioDevice });
            audioInputs.Add($"{audioInputs.Count + 1}:a");
        }
        if (desktop != null)
        {
            string fmt = desktop.BitsPerSample == 32 ? "f32le" : $"s{desktop.BitsPerSample}le";
            a.AddRange(new[] { "-thread_queue_size", "1024", "-f", fmt, "-ar", desktop.SampleRate.ToString(),
                "-ac", desktop.Channels.ToString(), "-i", "pipe:0" });
            audioInputs.Add($"{audioInputs.Count + 1}:a");
        }

        var filters = new List<string>();
        string video = "0:v", audio = audioInputs.FirstOrDefault() ?? "";
        if (_s.DownscaleTo1080) { filters.Add("[0:v]scale=-2:'min(1080,ih)'[v]"); video = "[v]"; }
        if (audioInputs.Count == 2) { filters.Add($"[{audioInputs[0]}][{audioInputs[1]}]amix=inputs=2:duration=longest[a]"); audio = "[a]"; }
        if (filters.Count > 0) a.AddRange(new[] { "-filter_complex", string.Join(';', filters) });
        a.AddRange(new[] { "-map", video });
        if (audio != "") a.AddRange(new[] { "-map", audio, "-c:a", "aac", "-b:a", "160k" });

        string cq = _s.CqQuality.ToString();
        a.AddRange(new[] { "-pix_fmt", "nv12", "-c:v", _encoder.Name });
        a.AddRange(_encoder.Name switch
        {
            "h264_nvenc" => new[] { "-preset", "p4", "-rc", "vbr", "-cq", cq, "-b:v", "0" },
            "h264_amf" => new[] { "-rc", "cqp", "-qp_i", cq, "-qp_p", cq },
            "h264_qsv" => new[] { "-global_quality", cq },
            _ => new[] { "-preset", "veryfast", "-crf", cq }
        });
        // A key frame at every segment boundary, so that each segment can be joined on its own.
        a.AddRange(new[]
        {
            "-force_key_frames", $"expr:gte(t,n_forced*{SegmentSeconds})",
            "-f", "segment", "-segment_time", SegmentSeconds.ToString(), "-reset_timestamps", "1", "-segment_format", "mpegts",
            Path.Combine(_s.BufferDir, "seg%08d.ts")
        });
        return a;
    }

    /// <summary>
    /// Writes the desktop's sound to ffmpeg at the pace of the clock, silence where WASAPI had
    /// nothing to give (it sends no data while nothing plays, and ffmpeg would wait for it).
    /// </summary>
    private void StartDesktopAudio(WasapiLoopbackCapture capture, Stream stdin)
    {
        var buffer = new BufferedWaveProvider(capture.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = true };
        capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        capture.StartRecording();
        _pumpCts = new CancellationTokenSource();
        var ct = _pumpCts.Token;
        new Thread(() =>
        {
            int rate = buffer.WaveFormat.AverageBytesPerSecond, align = buffer.WaveFormat.BlockAlign;
            var chunk = new byte[rate];
            var clock = Stopwatch.StartNew();
            long written = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    long due = (long)(clock.Elapsed.TotalSeconds * rate) / align * align - written;
                    int n = (int)Math.Min(due, chunk.Length);
                    if (n > 0) { buffer.Read(chunk.AsSpan(0, n)); stdin.Write(chunk, 0, n); written += n; }
                    Thread.Sleep(10);
                }
            }
            catch { /* ffmpeg has gone: WatchAsync reports it */ }
        }) { IsBackground = true, Name = "desktop audio" }.Start();
    }

    /// <summary>Reads ffmpeg's messages: its first progress line means Armed, its end an Error.</summary>
    private async Task WatchAsync(Process p)
    {
        try
        {
            string? line;
            while ((line = await p.StandardError.ReadLineAsync()) != null)
            {
                line = line.Trim();
                if (line.StartsWith("frame="))
                {
                    if (p == _proc && State == ClipperState.Arming) { ArmedSince = DateTime.Now; SetState(ClipperState.Armed); }
                    // The buffer rolls: segments older than what a clip can use are dropped.
                    foreach (var old in Segments().SkipLast(SegmentCount + 2)) try { old.Delete(); } catch { }
                }
                else if (line.Length > 0) { _lastMessage = line; AutoClipEngine.Log("ffmpeg: " + line); }
            }
            await p.WaitForExitAsync();
        }
        catch { }
        // Stop clears _proc first, so only an ffmpeg that ended on its own gets here.
        if (p == _proc) Fail(_lastMessage.Length > 0 ? _lastMessage : "ffmpeg stopped recording");
    }

    /// <summary>
    /// Joins the newest segments that cover BufferLengthSeconds into SaveFolder/clippy_DATE[_tag].mp4,
    /// returns to Armed, then raises ClipSaved (or ErrorOccurred).
    /// </summary>
    public async Task SaveClipAsync(string? tag = null)
    {
        if (State != ClipperState.Armed) return;
        SetState(ClipperState.Saving);
        ClipSavedEventArgs? saved = null;
        string error = "";
        try
        {
            // The newest segment is the one ffmpeg is writing now: it holds the last seconds.
            var segments = Segments().TakeLast(SegmentCount).ToList();
            if (segments.Count == 0) throw new InvalidOperationException("the replay buffer is still empty");
            string list = Path.Combine(_s.BufferDir, "concat.txt");
            File.WriteAllLines(list, segments.Select(f => $"file '{f.FullName.Replace("'", @"'\''")}'"));

            Directory.CreateDirectory(_s.SaveFolder);
            string name = $"clippy_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}{TagSuffix(tag)}.mp4";
            string path = Path.Combine(_s.SaveFolder, name);
            var (code, output) = await FfmpegLocator.RunAsync(_ffmpeg, new[]
            {
                "-hide_banner", "-nostdin", "-loglevel", "error", "-y", "-f", "concat", "-safe", "0", "-i", list,
                "-c", "copy", "-movflags", "+faststart", path
            }, default, 120);
            if (code != 0 || !File.Exists(path))
                throw new InvalidOperationException("saving the clip failed: " + output.Trim().Split('\n')[^1]);

            double seconds = ArmedSince is DateTime since
                ? Math.Min(_s.BufferLengthSeconds, (DateTime.Now - since).TotalSeconds) : _s.BufferLengthSeconds;
            AutoClipEngine.Log($"capture: saved {path}");
            saved = new ClipSavedEventArgs { FileName = name, SizeBytes = new FileInfo(path).Length, ApproxDuration = TimeSpan.FromSeconds(seconds) };
        }
        catch (Exception ex) { error = ex.Message; AutoClipEngine.Log("capture: " + error); }
        // Back to Armed first, so that the window's recording state doesn't cover the saved notice.
        if (State == ClipperState.Saving) SetState(ClipperState.Armed);
        if (saved != null) ClipSaved?.Invoke(this, saved);
        else ErrorOccurred?.Invoke(this, error);
    }

    /// <summary>The buffer's segments, oldest first: their numbers count up from Start.</summary>
    private IEnumerable<FileInfo> Segments() =>
        new DirectoryInfo(_s.BufferDir).GetFiles("seg*.ts").OrderBy(f => f.Name, StringComparer.Ordinal);

    private static string TagSuffix(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return "";
        var bad = Path.GetInvalidFileNameChars();
        var clean = new string(tag.Trim().Select(c => bad.Contains(c) || char.IsWhiteSpace(c) ? '-' : c).ToArray());
        return "_" + (clean.Length > 40 ? clean[..40] : clean);
    }

    /// <summary>Ends the recording; the segments stay until the next Start.</summary>
    public void Stop()
    {
        EndProcess();
        ArmedSince = null;
        SetState(ClipperState.Idle);
    }

    private void Fail(string message)
    {
        EndProcess();
        ArmedSince = null;
        AutoClipEngine.Log("capture error: " + message);
        SetState(ClipperState.Error);
        ErrorOccurred?.Invoke(this, message);
    }

    private void EndProcess()
    {
        var p = _proc;
        _proc = null;
        try { _pumpCts?.Cancel(); } catch { }
        try { _loopback?.StopRecording(); _loopback?.Dispose(); } catch { }
        _pumpCts = null; _loopback = null;
        // The segments are MPEG-TS, which needs no closing: killing ffmpeg loses nothing.
        // Waiting for it to end frees its segment files for the next Start.
        try { if (p is { HasExited: false }) { p.Kill(true); p.WaitForExit(2000); } } catch { }
    }

    private void SetState(ClipperState s)
    {
        State = s;
        StateChanged?.Invoke(this, s);
    }

    public void Dispose() => EndProcess();
}
