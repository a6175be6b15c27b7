/*
 * Tests encoder detection with and without opening each encoder, the parsing of hotkey text into
 * modifier flags and a virtual key, and microphone name extraction from two dshow listing styles.
 */
using clippy.Core;

namespace clippy.Tests;

public class EncoderAndHotkeyTests
{
    [Fact]
    public async Task DetectionKeepsTheCpuEncoderAndDropsGpuEncodersThatCannotOpen()
    {
        string ffmpeg = TestUtil.Ffmpeg();

        // With false, the result is the encoders ffmpeg lists; with true, only those that also
        // open are kept.
        var listed = await EncoderDetector.DetectAsync(ffmpeg, false);
        var working = await EncoderDetector.DetectAsync(ffmpeg, true);

        // Debian's ffmpeg lists NVENC, but no NVIDIA driver is here to open it.
        Assert.Contains(listed, e => e.Name == "h264_nvenc");
        Assert.DoesNotContain(working, e => e.Name == "h264_nvenc" || e.Name == "h264_qsv");
        // The CPU encoder comes last, both in the working list and in Candidates.
        Assert.Equal("libx264", working.Last().Name);
        Assert.Equal("libx264", EncoderDetector.Candidates.Last().Name);
    }

    [Fact]
    public void HotkeyTextParsesToModifiersAndKey()
    {
        var c = GlobalHotkey.Parse("Ctrl+Shift+F9");
        Assert.Equal(GlobalHotkey.ModControl | GlobalHotkey.ModShift, c.Modifiers);
        // 0x78 is the Windows virtual-key code for F9.
        Assert.Equal(0x78u, c.Vk);

        // Spaces around the parts and lowercase names are accepted; a letter key maps to its
        // uppercase character code.
        c = GlobalHotkey.Parse(" alt + s ");
        Assert.Equal(GlobalHotkey.ModAlt, c.Modifiers);
        Assert.Equal((uint)'S', c.Vk);

        // A missing or unknown key gives Vk 0 instead of an exception.
        Assert.Equal(0u, GlobalHotkey.Parse("Ctrl+Shift").Vk);
        Assert.Equal(0u, GlobalHotkey.Parse("Ctrl+Banana").Vk);
        Assert.Equal(0u, GlobalHotkey.Parse("").Vk);
    }

    [Fact]
    public void MicrophoneNamesAreReadFromBothFfmpegListingStyles()
    {
        // The newer style tags each device line with (audio) or (video).
        const string newer = "[dshow @ 000001] \"HD Webcam\" (video)\n[dshow @ 000001]   Alternative name \"@device_pnp_x\"\n"
                             + "[dshow @ 000001] \"Microphone (USB Audio)\" (audio)\n[dshow @ 000001]   Alternative name \"@device_cm_y\"\n";
        // The older style lists devices under section headers: only names after the audio header
        // count. Alternative name lines are skipped in both styles.
        const string older = "[dshow @ 02] DirectShow video devices\n[dshow @ 02]  \"HD Webcam\"\n"
                             + "[dshow @ 02] DirectShow audio devices\n[dshow @ 02]  \"Line In (Realtek)\"\n[dshow @ 02]     Alternative name \"@device_cm_z\"\n";

        Assert.Equal(new[] { "Microphone (USB Audio)" }, AudioDeviceEnumerator.ParseDshowList(newer));
        Assert.Equal(new[] { "Line In (Realtek)" }, AudioDeviceEnumerator.ParseDshowList(older));
        // Output without any device list gives an empty result.
        Assert.Empty(AudioDeviceEnumerator.ParseDshowList("Unknown input format: 'dshow'"));
    }
}
