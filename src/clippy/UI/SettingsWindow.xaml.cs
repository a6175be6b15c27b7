/*
 * A modal WPF dialog that edits a shared AppSettings instance. The constructor copies each setting
 * into its control, OK copies the controls back, fills defaults and saves, and Cancel closes with
 * a false result without writing anything. The game-integration combo decides which of four option
 * panels is shown. The probe button builds a throwaway integration from a shallow clone, so a test
 * never alters the live settings. Audio devices are enumerated asynchronously on open and on
 * refresh, and the name already in the box is kept.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using clippy.Core;

namespace clippy.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The caller's settings object, written only in BtnOk_Click, so the caller sees edits only
    /// after OK.
    /// </summary>
    private readonly AppSettings _s;

    public SettingsWindow(AppSettings settings)
    {
        _s = settings;
        InitializeComponent();
        // SelectItem accepts an exact or prefix match, so a stored number can select an item whose
        // label begins with it; with no match nothing is selected.
        CmbBuffer.SelectedItem = SelectItem(CmbBuffer, _s.BufferLengthSeconds.ToString());
        CmbFps.SelectedItem = SelectItem(CmbFps, _s.Framerate.ToString());
        // Clamps the stored index into 0..2, e.g. 5 becomes 2 and -1 becomes 0.
        CmbDisplay.SelectedIndex = Math.Clamp(_s.CaptureDisplayIndex, 0, 2);

        CmbEncoder.Items.Add("auto (recommended)");
        foreach (var c in EncoderDetector.Candidates) CmbEncoder.Items.Add(c.Label);
        // Index 0 is the auto entry, so candidate i sits at i + 1; an unknown name gives FindIndex
        // -1, which becomes 0 and selects auto.
        CmbEncoder.SelectedIndex = _s.EncoderName == "auto" ? 0
            : Array.FindIndex(EncoderDetector.Candidates, c => c.Name == _s.EncoderName) + 1;
        if (CmbEncoder.SelectedIndex < 0) CmbEncoder.SelectedIndex = 0;

        SlQuality.Value = _s.CqQuality;
        LblQuality.Text = _s.CqQuality.ToString();
        // The handler is attached after Value is set, so the line above fills the label for the
        // starting value; later moves show the value truncated to an int.
        SlQuality.ValueChanged += (_, _) => LblQuality.Text = ((int)SlQuality.Value).ToString();
        ChkDownscale.IsChecked = _s.DownscaleTo1080;

        TxtHotkey.Text = _s.Hotkey;
        TxtFolder.Text = _s.SaveFolder;
        ChkArm.IsChecked = _s.ArmOnStart;
        ChkTray.IsChecked = _s.MinimizeToTrayOnClose;
        ChkAudio.IsChecked = _s.CaptureAudio;
        CmbAudio.Text = _s.AudioDevice;
        ChkDesktopAudio.IsChecked = _s.CaptureDesktopAudio;
        // Not awaited, so the constructor returns at once; the loader keeps the saved device name
        // set just above.
        _ = LoadAudioDevicesAsync();

        ChkAuto.IsChecked = _s.AutoClipEnabled;
        CmbGame.SelectedItem = SelectItem(CmbGame, _s.IntegrationMode);
        if (CmbGame.SelectedIndex < 0) CmbGame.SelectedIndex = 0;
        TxtKeywords.Text = _s.AutoClipKeywords;
        CmbRegion.SelectedItem = SelectItem(CmbRegion, _s.AutoClipRegion);
        if (CmbRegion.SelectedIndex < 0) CmbRegion.SelectedIndex = 0;
        TxtInterval.Text = _s.AutoClipIntervalMs.ToString();
        TxtCooldown.Text = _s.AutoClipCooldownSec.ToString();
        TxtWtUrl.Text = _s.WarThunderUrl;
        TxtWtPoll.Text = _s.WarThunderPollMs.ToString();
        TxtWtRegex.Text = _s.WarThunderTriggerRegex;
        TxtDayzDir.Text = _s.DayzLogDir;
        TxtDayzPatterns.Text = _s.DayzPatterns;
        TxtValDir.Text = _s.ValorantLockfileDir;
        TxtValPoll.Text = _s.ValorantPollMs.ToString();
        TxtValRegex.Text = _s.ValorantTriggerRegex;
        ChkValStart.IsChecked = _s.ValorantClipOnMatchStart;
        ChkValEnd.IsChecked = _s.ValorantClipOnMatchEnd;
        // Called directly because CmbGame_SelectionChanged ignores changes until the window has
        // loaded.
        UpdatePanelVisibility();
    }

    // ---------- Audio device detection ----------

    private async void BtnRefreshAudio_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while enumerating so a second click cannot start an overlapping load that
        // clears the list while another fills it.
        BtnRefreshAudio.IsEnabled = false;
        try { await LoadAudioDevicesAsync(); }
        finally { BtnRefreshAudio.IsEnabled = true; }
    }

    /// <summary>
    /// Enumerate capture devices and populate the editable "Microphone device"
    /// dropdown. Preserves whatever text the user already has in the box
    /// (saved choice, or a custom name not in the list) even if the device
    /// disappeared this enumeration.
    /// </summary>
    private async Task LoadAudioDevicesAsync()
    {
        // Captured before the list is cleared, because clearing Items can change the editable
        // text.
        var current = CmbAudio.Text;
        IReadOnlyList<string> devices;
        // Any enumeration failure yields an empty list, so the box still shows the saved name.
        try { devices = await AudioDeviceEnumerator.ListAsync(CancellationToken.None); }
        catch { devices = Array.Empty<string>(); }

        CmbAudio.Items.Clear();
        foreach (var d in devices) CmbAudio.Items.Add(d);
        // The comparison ignores case, so a saved "mic" is not added again when the list already
        // has "MIC".
        if (!string.IsNullOrWhiteSpace(current)
            && !devices.Contains(current, StringComparer.OrdinalIgnoreCase))
        {
            CmbAudio.Items.Add(current);
        }
        CmbAudio.Text = current;
    }

    // ---------- mode panels ----------

    private string CurrentMode() => (CmbGame.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ocr";

    private void CmbGame_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change while the XAML is being loaded, before the panels exist; the
        // constructor sets the initial state instead.
        if (!IsLoaded) return;
        UpdatePanelVisibility();
    }

    private void UpdatePanelVisibility()
    {
        // Guards calls made before the named panels have been created.
        if (PnlOcr == null) return;
        var mode = CurrentMode();
        PnlOcr.Visibility = mode == "ocr" ? Visibility.Visible : Visibility.Collapsed;
        PnlWt.Visibility = mode == "warthunder" ? Visibility.Visible : Visibility.Collapsed;
        PnlDayz.Visibility = mode == "dayz" ? Visibility.Visible : Visibility.Collapsed;
        PnlValorant.Visibility = mode == "valorant" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the first ComboBoxItem whose content equals text or starts with it, e.g. text "60"
    /// matches "60 s"; other item types are skipped, and null means no match.
    /// </summary>
    private static object? SelectItem(System.Windows.Controls.Primitives.Selector cb, string text)
    {
        foreach (var it in cb.Items)
            if (it is ComboBoxItem c && (c.Content?.ToString() == text || (c.Content?.ToString()?.StartsWith(text) ?? false)))
                return it;
        return null;
    }

    private void Title_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        // Starts at the saved folder only when the box is empty and that folder exists; otherwise
        // it starts at the box's text.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            SelectedPath = string.IsNullOrWhiteSpace(TxtFolder.Text) && Directory.Exists(_s.SaveFolder)
                ? _s.SaveFolder : TxtFolder.Text
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            TxtFolder.Text = dlg.SelectedPath;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Probe the current integration without committing settings (test button).</summary>
    private async void BtnRead_Click(object sender, RoutedEventArgs e)
    {
        BtnRead.IsEnabled = false;
        TxtReadResult.Text = "Probing…";
        // A failure while building or probing is caught, and only the first line of its message is
        // shown.
        try
        {
            // The probe integration is disposed as soon as this test ends.
            using var probe = BuildFromDialog();
            // A null or empty probe result is shown as "(empty)".
            TxtReadResult.Text = await probe.ProbeAsync() is { Length: > 0 } s ? s : "(empty)";
        }
        catch (Exception ex) { TxtReadResult.Text = "ERROR: " + ex.Message.Split('\n')[0]; }
        finally { BtnRead.IsEnabled = true; }
    }

    /// <summary>
    /// Copies the dialog's integration fields onto a shallow clone; a field whose text fails to
    /// parse keeps the clone's value. Any mode other than warthunder, dayz or valorant, including
    /// ocr, gets an AutoClipEngine.
    /// </summary>
    private IGameIntegration BuildFromDialog()
    {
        var mode = CurrentMode();
        // Build a bundle from the dialog state WITHOUT touching the live settings.
        var s = _s.CloneShallow();
        if (int.TryParse(TxtCooldown.Text, out var cd)) s.AutoClipCooldownSec = cd;
        s.IntegrationMode = mode;
        s.AutoClipKeywords = TxtKeywords.Text ?? "";
        s.AutoClipRegion = (CmbRegion.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "full";
        // A blank URL falls back to the saved one, matching BtnOk_Click.
        s.WarThunderUrl = string.IsNullOrWhiteSpace(TxtWtUrl.Text) ? _s.WarThunderUrl : TxtWtUrl.Text.Trim();
        s.WarThunderTriggerRegex = TxtWtRegex.Text ?? "";
        s.DayzLogDir = TxtDayzDir.Text ?? "";
        s.DayzPatterns = TxtDayzPatterns.Text ?? "";
        s.ValorantLockfileDir = TxtValDir.Text ?? "";
        s.ValorantTriggerRegex = TxtValRegex.Text ?? "";
        if (int.TryParse(TxtValPoll.Text, out var vp)) s.ValorantPollMs = vp;
        s.ValorantClipOnMatchStart = ChkValStart.IsChecked == true;
        s.ValorantClipOnMatchEnd = ChkValEnd.IsChecked == true;
        return mode switch
        {
            "warthunder" => new WarThunderIntegration(s),
            "dayz" => new DayZLogIntegration(s),
            "valorant" => new ValorantIntegration(s),
            _ => new AutoClipEngine(s),
        };
    }

    /// <summary>
    /// Writes every control back into the live settings, then fills defaults and saves before
    /// closing with a true result.
    /// </summary>
    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        _s.BufferLengthSeconds = ParseCombo(CmbBuffer, _s.BufferLengthSeconds);
        _s.Framerate = ParseCombo(CmbFps, _s.Framerate);
        _s.CaptureDisplayIndex = CmbDisplay.SelectedIndex;
        // Reverses the constructor's mapping: index 0 is auto, and index n is candidate n - 1.
        _s.EncoderName = CmbEncoder.SelectedIndex == 0 ? "auto" : EncoderDetector.Candidates[CmbEncoder.SelectedIndex - 1].Name;
        _s.CqQuality = (int)SlQuality.Value;
        _s.DownscaleTo1080 = ChkDownscale.IsChecked == true;

        var hk = (TxtHotkey.Text ?? "").Trim();
        // A blank hotkey or folder keeps the previous value instead of clearing it.
        if (!string.IsNullOrWhiteSpace(hk)) _s.Hotkey = hk;
        if (!string.IsNullOrWhiteSpace(TxtFolder.Text)) _s.SaveFolder = TxtFolder.Text.Trim();
        _s.ArmOnStart = ChkArm.IsChecked == true;
        _s.MinimizeToTrayOnClose = ChkTray.IsChecked == true;
        _s.CaptureAudio = ChkAudio.IsChecked == true;
        _s.AudioDevice = (CmbAudio.Text ?? "").Trim();
        _s.CaptureDesktopAudio = ChkDesktopAudio.IsChecked == true;
        _s.AutoClipEnabled = ChkAuto.IsChecked == true;
        _s.IntegrationMode = CurrentMode();
        _s.AutoClipKeywords = TxtKeywords.Text ?? "";
        _s.AutoClipRegion = (CmbRegion.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "full";
        // Text that does not parse leaves the old value, e.g. "abc" keeps the current interval.
        if (int.TryParse(TxtInterval.Text, out var i)) _s.AutoClipIntervalMs = i;
        if (int.TryParse(TxtCooldown.Text, out var cd)) _s.AutoClipCooldownSec = cd;
        _s.WarThunderUrl = string.IsNullOrWhiteSpace(TxtWtUrl.Text) ? _s.WarThunderUrl : TxtWtUrl.Text.Trim();
        if (int.TryParse(TxtWtPoll.Text, out var wp)) _s.WarThunderPollMs = wp;
        _s.WarThunderTriggerRegex = TxtWtRegex.Text ?? "";
        _s.DayzLogDir = TxtDayzDir.Text ?? "";
        _s.DayzPatterns = TxtDayzPatterns.Text ?? "";
        _s.ValorantLockfileDir = TxtValDir.Text ?? "";
        _s.ValorantTriggerRegex = TxtValRegex.Text ?? "";
        if (int.TryParse(TxtValPoll.Text, out var vp)) _s.ValorantPollMs = vp;
        _s.ValorantClipOnMatchStart = ChkValStart.IsChecked == true;
        _s.ValorantClipOnMatchEnd = ChkValEnd.IsChecked == true;

        // Runs after every field is assigned, so it sees the dialog's values before they are
        // saved.
        _s.FillDefaults();
        _s.Save();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Parses the first space-separated token of the selected label, e.g. "30 s" gives 30; no
    /// selection or a non-numeric label returns fallback.
    /// </summary>
    private static int ParseCombo(System.Windows.Controls.Primitives.Selector cb, int fallback)
    {
        if (cb.SelectedItem is ComboBoxItem c && int.TryParse(c.Content?.ToString()?.Split(' ')[0], out var v)) return v;
        return fallback;
    }
}
