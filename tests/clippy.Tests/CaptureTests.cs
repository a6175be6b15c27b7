/*
 * Tests CaptureOrchestrator end to end with real ffmpeg, and tests its argument building without
 * running it. A wrapper script swaps the ddagrab source for a generated test picture, so the full
 * arm, buffer, save and stop cycle runs headless. A second test uses the unwrapped ffmpeg to show
 * that a failing capture becomes the Error state with ffmpeg's message. A third inspects BuildArgs
 * for each setting.
 */
using System.Diagnostics;
using clippy.Core;
using NAudio.Wave;

namespace clippy.Tests;

public class CaptureTests
{
    /// <summary>
    /// ffmpeg as the app runs it, but with a test picture where Windows' desktop duplication would be.
    /// </summary>
    private static string FfmpegWithTestPicture(string dir)
    {
        string path = Path.Combine(dir, "ffmpeg-testsrc");
        // The script copies every argument but replaces any that starts with ddagrab= by a
        // 320x240, 30 fps test source, paced by realtime and converted to bgra. It then execs the
        // real ffmpeg with that argument list.
        File.WriteAllText(path, "#!/usr/bin/env bash\nargs=()\nfor a in \"$@\"; do\n  case \"$a\" in ddagrab=*) args+=(\"testsrc2=size=320x240:rate=30,realtime,format=bgra\") ;; *) args+=(\"$a\") ;; esac\ndone\n"
                                + $"exec '{TestUtil.Ffmpeg()}' \"${{args[@]}}\"\n");
#pragma warning disable CA1416 // these tests run on Linux, where ffmpeg has no desktop duplication
        // Without the execute bit, the orchestrator could not start the script.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
#pragma warning restore CA1416
        return path;
    }

    [Fact]
    public async Task ArmedCaptureSavesTheLastSecondsAsAClipAndDisarms()
    {
        string dir = TestUtil.TempDir();
        var s = TestUtil.Settings(dir);
        // A 5-second buffer at 30 fps keeps the run short; both values are inside FillDefaults'
        // ranges.
        s.BufferLengthSeconds = 5; s.Framerate = 30;
        // Candidates.Last() is libx264, as the encoder test asserts.
        using var cap = new CaptureOrchestrator(s, FfmpegWithTestPicture(dir), EncoderDetector.Candidates.Last());
        var events = new List<string>();
        ClipSavedEventArgs? saved = null;
        string? error = null;
        cap.StateChanged += (_, st) => { lock (events) events.Add(st.ToString()); };
        cap.ClipSaved += (_, e) => { saved = e; lock (events) events.Add("ClipSaved"); };
        cap.ErrorOccurred += (_, m) => error = m;

        cap.Start();
        Assert.True(await TestUtil.WaitUntil(() => cap.State == ClipperState.Armed), error);
        Assert.NotNull(cap.ArmedSince);
        // 13 seconds is well past the 5-second buffer, so the earliest segments should already be
        // gone.
        await Task.Delay(13000);
        await cap.SaveClipAsync("double kill");

        Assert.Null(error);
        Assert.NotNull(saved);
        // The name is clippy_, then a timestamp, then the label with its space turned into a
        // hyphen.
        Assert.Matches(@"^clippy_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_double-kill\.mp4$", saved!.FileName);
        string clip = Path.Combine(s.SaveFolder, saved.FileName);
        Assert.Equal(new FileInfo(clip).Length, saved.SizeBytes);
        // The reported duration is the buffer length, within half a second.
        Assert.Equal(5, saved.ApproxDuration.TotalSeconds, 0.5);
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{clip}\"") { RedirectStandardOutput = true })!;
        double seconds = double.Parse(probe.StandardOutput.ReadToEnd(), System.Globalization.CultureInfo.InvariantCulture);
        // The probed length may exceed the 5-second buffer; up to 9 seconds is allowed.
        Assert.InRange(seconds, 5, 9);
        // Older segments than a clip can use are dropped while recording.
        Assert.False(File.Exists(Path.Combine(s.BufferDir, "seg00000000.ts")));
        // Between 4 and 7 segments remain.
        Assert.InRange(Directory.GetFiles(s.BufferDir, "seg*.ts").Length, 4, 7);
        // Saving leaves the recorder armed.
        Assert.Equal(ClipperState.Armed, cap.State);

        cap.Stop();
        Assert.Equal(ClipperState.Idle, cap.State);
        Assert.Null(cap.ArmedSince);
        // Armed again before ClipSaved, so the window's recording state doesn't cover the saved notice.
        lock (events) Assert.Equal(new[] { "Arming", "Armed", "Saving", "Armed", "ClipSaved", "Idle" }, events);
    }

    [Fact]
    public async Task AnFfmpegThatExitsIsAnErrorWithItsMessage()
    {
        string dir = TestUtil.TempDir();
        // Debian's ffmpeg has no desktop duplication: it exits at once, as a broken capture would.
        using var cap = new CaptureOrchestrator(TestUtil.Settings(dir), TestUtil.Ffmpeg(), EncoderDetector.Candidates.Last());
        string? error = null;
        cap.ErrorOccurred += (_, m) => error = m;

        cap.Start();

        // ffmpeg exits at once here, so the error should arrive quickly.
        Assert.True(await TestUtil.WaitUntil(() => error != null));
        Assert.Equal(ClipperState.Error, cap.State);
        // The message carries ffmpeg's own output, which names ddagrab.
        Assert.Contains("ddagrab", error);
    }

    [Fact]
    public void EveryCaptureSettingReachesFfmpegsArguments()
    {
        var s = TestUtil.Settings(TestUtil.TempDir());
        s.CaptureDisplayIndex = 1; s.Framerate = 120; s.BufferLengthSeconds = 60; s.CqQuality = 30; s.DownscaleTo1080 = true;
        s.CaptureAudio = true; s.AudioDevice = "Microphone (USB Audio)";
        // Candidates[0] is h264_nvenc, as the -c:v check below shows.
        var nvenc = new CaptureOrchestrator(s, "ffmpeg", EncoderDetector.Candidates[0]);

        // The wave format produces a raw f32le input read from stdin, which is mixed with the
        // microphone.
        string args = string.Join(' ', nvenc.BuildArgs(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));

        Assert.Contains("ddagrab=output_idx=1:framerate=120", args);
        Assert.Contains("-f dshow -i audio=Microphone (USB Audio)", args);
        Assert.Contains("-f f32le -ar 48000 -ac 2 -i pipe:0", args);
        // Inputs 1 and 2 are the microphone and the piped audio, mixed into one track.
        Assert.Contains("[1:a][2:a]amix=inputs=2", args);
        // Keeps the aspect ratio with an even width, and lowers the height only when it is above
        // 1080.
        Assert.Contains("scale=-2:'min(1080,ih)'", args);
        Assert.Contains("-c:v h264_nvenc -preset p4 -rc vbr -cq 30", args);

        s.DownscaleTo1080 = false; s.CaptureAudio = false;
        // null means no piped audio input.
        string cpu = string.Join(' ', new CaptureOrchestrator(s, "ffmpeg", EncoderDetector.Candidates.Last()).BuildArgs(null));
        Assert.Contains("-c:v libx264 -preset veryfast -crf 30", cpu);
        Assert.DoesNotContain("scale=", cpu);
        Assert.DoesNotContain("-c:a", cpu);
    }
}
