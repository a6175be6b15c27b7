/*
 * Tests that AppSettings survives a round trip through a file, that missing and malformed files
 * fall back to defaults, and which values FillDefaults replaces. Each comparison serializes both
 * objects to JSON, so every property is compared at once.
 */
using System.Text.Json;
using clippy.Core;

namespace clippy.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackTheSame()
    {
        string path = Path.Combine(TestUtil.TempDir(), "settings.json");
        var s = TestUtil.Settings(Path.GetDirectoryName(path)!);
        s.Hotkey = "Alt+F10"; s.BufferLengthSeconds = 120; s.CqQuality = 31; s.IntegrationMode = "dayz";
        s.DayzPatterns = "killed by\nshot"; s.ValorantClipOnMatchStart = true; s.ArmOnStart = false;
        s.Save(path);

        var loaded = AppSettings.Load(path);

        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void MissingOrBrokenFileLoadsTheDefaults()
    {
        string dir = TestUtil.TempDir();
        // Truncated JSON makes Deserialize throw, and Load catches it.
        File.WriteAllText(Path.Combine(dir, "broken.json"), "{ \"Hotkey\": ");
        var defaults = new AppSettings();
        defaults.FillDefaults();

        foreach (var name in new[] { "broken.json", "missing.json" })
        {
            var loaded = AppSettings.Load(Path.Combine(dir, name));
            Assert.Equal(JsonSerializer.Serialize(defaults), JsonSerializer.Serialize(loaded));
            Assert.Equal("auto", loaded.IntegrationMode);
            // 20 comes from the property initializer, and FillDefaults keeps it.
            Assert.Equal(20, loaded.AutoClipCooldownSec);
        }
    }

    [Fact]
    public void FillDefaultsReplacesBlankAndOutOfRangeValuesOnly()
    {
        // Hotkey is whitespace, CqQuality and Framerate are out of range, SignalUrl is blank, and
        // the rest are valid.
        var s = new AppSettings { Hotkey = " ", CqQuality = 99, Framerate = 0, BufferLengthSeconds = 60, EncoderName = "libx264", SignalUrl = "" };

        s.FillDefaults();

        Assert.Equal("Ctrl+Shift+F9", s.Hotkey);
        Assert.Equal(23, s.CqQuality);
        Assert.Equal(60, s.Framerate);
        // 60 is inside 5 to 600, so it survives.
        Assert.Equal(60, s.BufferLengthSeconds);
        // A non-blank encoder name is kept.
        Assert.Equal("libx264", s.EncoderName);
        Assert.StartsWith("ws://localhost:", s.SignalUrl);
        Assert.False(string.IsNullOrEmpty(s.SaveFolder));
    }
}
