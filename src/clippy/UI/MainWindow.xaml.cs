/*
 * Main window of a screen-clip recorder: on load it finds FFmpeg, picks an encoder, builds a
 * CaptureOrchestrator and a game integration, and marshals their events onto the UI thread with
 * Dispatcher.BeginInvoke. Saves can come from the hotkey, the tray, the Save button or an
 * integration trigger, and all of them go through DoSaveAsync, which only records while capture is
 * Armed. Capture state changes drive the labels, mascot and tray, and through ApplyAutoToCapture
 * they start or stop the integration and the foreground-detection timer. In "auto" integration
 * mode that timer re-runs GameDetector and rebuilds the integration whenever the detected game
 * changes. Closing hides the window to the tray unless ExitApp has set _reallyExit, and ExitApp
 * disposes the shared services before shutting the application down.
 */
using clippy.Core;
using clippy.UI.Mascot;
using Microsoft.Web.WebView2.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace clippy.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once and then changed in place by the settings dialog and the auto-clip toggle, so
    /// every later read sees the current values.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Stays null if FFmpeg is not found, and every action that checks it then returns early.
    /// </summary>
    private CaptureOrchestrator? _cap;
    private GlobalHotkey? _hotkey;
    private TrayController? _tray;
    /// <summary>
    /// Replaced by RebuildIntegration whenever the mode changes, and its event handlers are
    /// attached again each time.
    /// </summary>
    private IGameIntegration? _integ;
    private SharingService? _sharing;
    private SavedOverlayWindow? _overlay;
    /// <summary>
    /// While false and MinimizeToTrayOnClose is on, closing hides the window instead of exiting.
    /// </summary>
    private bool _reallyExit;       // set once the app is really exiting
    /// <summary>The mode inferred from the most recent foreground-window detection while in "auto" mode.</summary>
    private string _effectiveMode = "ocr";      // fallback when the foreground can't tell us
    /// <summary>
    /// Label that ModeDisplay shows in auto mode; it reads "auto" until the first detection runs.
    /// </summary>
    private string _detectedName = "auto";
    /// <summary>Re-checks the foreground window every ~3s so it can track your current game (works for a
    /// game you open after you arm, and re-applies when you tab back in).</summary>
    private readonly DispatcherTimer _detect = new() { Interval = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Refreshes the elapsed-armed timer twice a second; it only runs while capture is Armed.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(0.5) };
    /// <summary>
    /// Each tick flips RecDot between full and 0.25 opacity, so one full blink takes 1.4 s.
    /// </summary>
    private readonly DispatcherTimer _blinkRec = new() { Interval = TimeSpan.FromMilliseconds(700) };

    /// <summary>
    /// The settings folders must exist before capture starts; timers are wired here but none are
    /// started, and the real startup waits for Loaded.
    /// </summary>
    public MainWindow()
    {
        _settings = AppSettings.Load();
        Directory.CreateDirectory(_settings.SaveFolder);
        Directory.CreateDirectory(_settings.BufferDir);

        InitializeComponent();

        _clock.Tick += (_, _) => UpdateClock();
        _blinkRec.Tick += (_, _) => RecDot.Opacity = RecDot.Opacity < 1.0 ? 1.0 : 0.25;
        _detect.Tick += (_, _) => OnDetect();
        Loaded += OnLoaded;
        // Minimizing hides the window entirely so the app lives in the tray; ShowFromTray brings
        // it back.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized) { Hide(); }
        };
    }

    /// <summary>
    /// Startup runs in a set order: tray and hotkey first, so they exist even if FFmpeg is missing,
    /// then the encoder and capture, then the integration, then sharing and optional auto-arm.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        HotkeyText.Text = _settings.Hotkey;
        BufferText.Text = $"buffer: {_settings.BufferLengthSeconds}s · {_settings.Framerate}fps";

        SetBubble("Clip says:", "Hi! I'm Clip, your paperclip pal. Spooling up your replay buffer…");
        Mascot.SetState(MascotState.Idle);

        // Tray callbacks reuse the same save, arm and exit paths as the window buttons.
        _tray = new TrayController(
            onShow: ShowFromTray,
            onSave: () => _ = DoSaveAsync(),
            onArmToggle: ToggleArm,
            onExit: ExitApp);
        _tray.SetArmed(false);

        RegisterHotkey();

        SetStatusText("LOCATING FFMPEG…", "looking for ffmpeg on your system");
        // On failure the method returns before _cap is created, so the hotkey and tray actions
        // later return without doing anything.
        string? ffmpeg = FfmpegLocator.Find();
        if (ffmpeg is null)
        {
            SetStatusText("FFMPEG MISSING", "install FFmpeg or add it to PATH, then restart");
            SetBubble("Clip says:", "Oh no — I can't find FFmpeg! It's the engine that records. Please install it (winget install Gyan.FFmpeg) and restart me.");
            Mascot.SetState(MascotState.Error);
            TaskArm.IsEnabled = false;
            return;
        }

        SetStatusText("DETECTING GPU ENCODER…", ffmpeg);
        var encoders = await EncoderDetector.DetectAsync(ffmpeg, true);
        EncoderOption chosen;
        // An explicit encoder name is looked up first among detected encoders, then among all
        // candidates even if undetected, and only then falls back to the first detected encoder or
        // the last candidate.
        if (_settings.EncoderName != "auto")
        {
            chosen = encoders.FirstOrDefault(o => o.Name == _settings.EncoderName)
                     ?? EncoderDetector.Candidates.FirstOrDefault(o => o.Name == _settings.EncoderName)
                     ?? (encoders.Count > 0 ? encoders[0] : EncoderDetector.Candidates.Last());
        }
        else
        {
            chosen = encoders.Count > 0 ? encoders[0] : EncoderDetector.Candidates.Last();
        }

        _cap = new CaptureOrchestrator(_settings, ffmpeg, chosen);
        // Capture events can arrive off the UI thread, so each handler is queued onto the
        // Dispatcher before it touches controls.
        _cap.StateChanged += (_, s) => Dispatcher.BeginInvoke(() => OnStateChanged(s));
        _cap.ClipSaved += (_, ev) => Dispatcher.BeginInvoke(() => OnClipSaved(ev));
        _cap.ErrorOccurred += (_, msg) => Dispatcher.BeginInvoke(() => OnError(msg));

        EncoderText.Text = "encoder: " + chosen.Label;

        RefreshClips();

        // in auto mode, resolve the current game before building the first integration
        if (_settings.IntegrationMode == "auto")
        {
            // Detection runs before CreateIntegration so the first integration already matches the
            // foreground game; the process name is discarded here.
            var (m, name, _) = GameDetector.Detect();
            _effectiveMode = m;
            _detectedName = name;
        }
        _integ = CreateIntegration(EffectiveMode());
        // A trigger saves a clip tagged with the matched keyword, which DoSaveAsync still rejects
        // unless capture is Armed.
        _integ.Triggered += (_, ev) => Dispatcher.BeginInvoke(() =>
        {
            SetBubble("Clip says:", "Auto-clip! Detected \"" + ev.Keyword + "\" — saving it.");
            _tray?.ShowBalloon("Auto-clip!", "\"" + ev.Keyword + "\" detected", 2200);
            _ = DoSaveAsync(ev.Keyword);
        });
        // The handler reads the _integ field when it runs, so status text only updates while the
        // integration currently held is running.
        _integ.StatusChanged += (_, st) => Dispatcher.BeginInvoke(() =>
        { if (_integ!.Running) { AutoText.Text = "auto: " + st; } });
        UpdateAutoUi();

        // init Sharing (WebView2 runtime init in background; does not block)
        _ = InitSharingAsync();

        _overlay = new SavedOverlayWindow();

        // When auto-arm is on, the status text is set later by OnStateChanged once the
        // orchestrator reports its state.
        if (_settings.ArmOnStart) { DoArm(); }
        else { SetStatusText("READY", "press ARM CAPTURE to start the replay buffer"); }
    }

    /// <summary>
    /// Disposing the previous instance first lets settings changes re-register without keeping the
    /// old hotkey; a parsed combo with Vk 0 leaves the new instance unregistered.
    /// </summary>
    private void RegisterHotkey()
    {
        try
        {
            _hotkey?.Dispose();
            _hotkey = new GlobalHotkey();
            GlobalHotkey.Combo c = GlobalHotkey.Parse(_settings.Hotkey);
            if (c.Vk != 0)
            {
                _hotkey.Pressed += (_, _) => Dispatcher.BeginInvoke(() => _ = DoSaveAsync());
                _hotkey.Register(c);
            }
        }
        catch { /* hotkey failure is non-fatal; manual save still available */ }
    }

    private void DoArm()
    {
        if (_cap is null) { return; }
        _cap.Start();
    }

    /// <summary>
    /// Armed or Arming counts as running and gets stopped, and the Idle UI is applied right away
    /// instead of waiting for an event; any other state, including Error, re-arms.
    /// </summary>
    private void ToggleArm()
    {
        if (_cap is null) { return; }
        if (_cap.State == ClipperState.Armed || _cap.State == ClipperState.Arming)
        {
            _cap.Stop();
            OnStateChanged(ClipperState.Idle);
        }
        else
        {
            DoArm();
        }
    }

    // ---------------------------------------------------------------
    // Sharing (temporary P2P link to a friend)
    // ---------------------------------------------------------------

    private async Task InitSharingAsync()
    {
        try
        {
            // The WebView2 core must be ready before SharingService is built; any failure leaves
            // _sharing null and shows only the first line of the exception message.
            await ShareWeb.EnsureCoreWebView2Async();
            _sharing = new SharingService(_settings, ShareWeb);
            _sharing.Status += (_, st) => Dispatcher.BeginInvoke(() => OnShareStatus(st));

            // automated validation hook: share an existing file on startup if asked
            string? testShare = Environment.GetEnvironmentVariable("CLIPPY_TEST_SHARE");
            // The share only fires when the variable names a file that exists.
            if (!string.IsNullOrWhiteSpace(testShare) && File.Exists(testShare))
            {
                // Waits 2.5 s and then queues the share on the UI thread, because ContinueWith
                // does not run on the Dispatcher.
                _ = Task.Delay(2500).ContinueWith(_ =>
                    Dispatcher.BeginInvoke(() => ShareClip(testShare)));
            }
        }
        catch (Exception ex)
        {
            SetBubble("Clip says:", "Sharing engine couldn't start: " + ex.Message.Split('\n')[0]);
        }
    }

    /// <summary>Starts sharing a saved clip file, or tells the user the sharing engine isn't ready yet.</summary>
    private void ShareClip(string? filePath)
    {
        // _sharing stays null until InitSharingAsync succeeds, and permanently if it failed.
        if (_sharing is null)
        {
            SetBubble("Clip says:", "Sharing engine isn't ready yet — try again in a moment.");
            return;
        }
        _sharing.Share(filePath);
    }

    /// <summary>
    /// States arrive as strings, and any state not listed here is ignored.
    /// </summary>
    private void OnShareStatus(ShareStatus st)
    {
        switch (st.State)
        {
            case "sharing":
                SetBubble("Clip says:", "Share link ready — send this to your friend:");
                // The link is appended after SetBubble replaces the text, so it appears under the
                // message.
                BubbleText.Text += "\n" + st.Link;
                // Clipboard errors are swallowed, and the balloon is skipped if SetText throws; a
                // null link copies an empty string.
                try { Clipboard.SetText(st.Link ?? ""); _tray?.ShowBalloon("clippy share", "Link copied — paste it to a friend", 2200); } catch { }
                break;
            case "connected":
                SetBubble("Clip says:", "Friend connected — sending the clip…");
                break;
            case "progress":
                // Multiplying before dividing keeps whole percentages: Sent 25,000,000 of Total
                // 100,000,000 gives 25 and shows "25.0/100.0 MB"; a zero Total shows 0%.
                int pct = st.Total > 0 ? (int)(st.Sent * 100 / st.Total) : 0;
                SetBubble("Clip says:", $"Sending… {pct}%  ({st.Sent / 1_000_000.0:0.0}/{st.Total / 1_000_000.0:0.0} MB)");
                break;
            case "sent":
                SetBubble("Clip says:", $"Sent! Your friend got the clip ({st.Sent / 1_000_000.0:0.0} MB). Sharing link still open in case they reload.");
                _tray?.ShowBalloon("clippy share", "Clip delivered!", 2200);
                break;
            case "ended":
                SetBubble("Clip says:", "Share ended: " + (st.Msg ?? "connection closed"));
                break;
            case "error":
                SetBubble("Clip says:", "Sharing hiccup: " + (st.Msg ?? "error"));
                break;
            case "stopped":
                SetBubble("Clip says:", "Stopped sharing.");
                break;
        }
    }

    /// <summary>
    /// The tag is non-null only for integration triggers, and it changes the bubble text and is
    /// passed on to the orchestrator.
    /// </summary>
    private async Task DoSaveAsync(string? tag = null)
    {
        if (_cap is null) { return; }
        // Arming, Saving, Idle and Error are all rejected with a hint, so a save cannot overlap
        // another save.
        if (_cap.State != ClipperState.Armed)
        {
            SetBubble("Clip says:", "The tape isn't rolling yet! Arm capture first, play your game, then hit the hotkey to save.");
            return;
        }
        SetBubble("Clip says:", tag is null ? "Saving that sweet clip… hold on!" : $"Saving auto-clip ({tag})…");
        Mascot.SetState(MascotState.Saving);
        // Success or failure is reported later through the ClipSaved and ErrorOccurred events, not
        // through this await.
        await _cap.SaveClipAsync(tag);
    }

    private void TaskAuto_Click(object sender, RoutedEventArgs e)
    {
        // The toggle is saved immediately, then applied to the running capture without a restart.
        _settings.AutoClipEnabled = !_settings.AutoClipEnabled;
        _settings.Save();
        UpdateAutoUi();
        ApplyAutoToCapture();
        SetBubble("Clip says:", _settings.AutoClipEnabled
            ? "Auto-clip ON. I'll watch the screen for your trigger words and save clips automatically while armed."
            : "Auto-clip off. Use the hotkey whenever you want a clip.");
    }

    private void UpdateAutoUi()
    {
        bool on = _settings.AutoClipEnabled;
        string modeLbl = ModeDisplay();
        AutoLabel.Text = "Auto (" + modeLbl + "): " + (on ? "on" : "off");
        AutoGlyph.Text = on ? "●" : "○";
        // The "on" state uses the theme resource, while "off" uses a fixed color brush.
        AutoGlyph.Foreground = on ? (Brush)FindResource("GreenBrush") : new SolidColorBrush(Color.FromRgb(0x9F, 0xE0, 0xA2));
        AutoText.Text = on ? "auto (" + modeLbl + "): ready" : "auto: off";
    }

    /// <summary>
    /// "ocr", "none" and any unknown mode all get the OCR-based AutoClipEngine; for "none",
    /// ApplyAutoToCapture never starts it.
    /// </summary>
    private IGameIntegration CreateIntegration(string mode) => mode switch
    {
        "warthunder" => new WarThunderIntegration(_settings),
        "dayz" => new DayZLogIntegration(_settings),
        "valorant" => new ValorantIntegration(_settings),
        _ => new AutoClipEngine(_settings)
    };

    /// <summary>The mode to actually run right now — a concrete mode, or what auto-detect currently resolved to.</summary>
    private string EffectiveMode() => _settings.IntegrationMode == "auto" ? _effectiveMode : _settings.IntegrationMode;

    /// <summary>What to label the mode in status text: explicit name, or the game auto-detect found.</summary>
    private string ModeDisplay() => _settings.IntegrationMode == "auto" ? _detectedName : ModeName(_settings.IntegrationMode);

    /// <summary>
    /// Any value not listed, including "ocr", displays as "OCR".
    /// </summary>
    private static string ModeName(string m) => m switch
    {
        "warthunder" => "War Thunder",
        "dayz" => "DayZ",
        "valorant" => "Valorant",
        "none" => "off",
        _ => "OCR"
    };

    /// <summary>While auto-detect is on, re-check the foreground window so alt-tabbing to a different game
    /// swaps the monitor on the fly (rebuilding the integration).</summary>
    private void OnDetect()
    {
        // With a fixed mode the timer has nothing to track; ApplyAutoToCapture also never starts
        // it in that case.
        if (_settings.IntegrationMode != "auto") { return; }
        var (mode, name, proc) = GameDetector.Detect();
        if (mode == _effectiveMode && name == _detectedName) { return; }    // nothing changed, don't churn
        AutoClipEngine.Log($"detect changed: name={name} proc={proc} mode={mode}");
        _effectiveMode = mode;
        _detectedName = name;
        // The running state is read before the integration is stopped and rebuilt, so the new one
        // is started only if the old one was running and capture is still Armed.
        bool wasRunning = _integ?.Running == true;
        if (wasRunning) { _integ!.Stop(); }
        RebuildIntegration();
        if (wasRunning && _cap?.State == ClipperState.Armed) { _integ!.Start(); }  // keep the same way you left it
        UpdateAutoUi();
        // An empty process name means nothing matched, so the bubble reports the OCR fallback.
        SetBubble("Clip says:", string.IsNullOrEmpty(proc)
            ? "No supported game window detected — back to OCR."
            : $"Detected {name} ({proc}) — switched to its best method.");
    }

    /// <summary>Starts/stops the active integration according to Auto-clip setting + arm state.</summary>
    private void ApplyAutoToCapture()
    {
        // Before OnLoaded finishes, either field may still be null, and the call then does
        // nothing.
        if (_integ == null || _cap == null) { return; }
        // All three conditions must hold: auto-clip enabled, an effective mode other than "none",
        // and capture Armed.
        if (_settings.AutoClipEnabled && EffectiveMode() != "none" && _cap.State == ClipperState.Armed)
        {
            _integ.Start();
            // The detection timer only runs in auto mode, and only while an integration is
            // running.
            if (_settings.IntegrationMode == "auto") { _detect.Start(); }
        }
        else
        {
            _integ.Stop();
            _detect.Stop();      // no point watching the foreground window when no monitor would start anyway
            // This note only appears when auto-clip would run but capture isn't Armed yet.
            if (_settings.AutoClipEnabled && EffectiveMode() != "none") { AutoText.Text = "auto: waiting for arm"; }
        }
    }

    private void OnStateChanged(ClipperState s)
    {
        // Saving is only enabled while Armed, which matches the check in DoSaveAsync.
        TaskSave.IsEnabled = s == ClipperState.Armed;
        switch (s)
        {
            case ClipperState.Armed:
                ArmLabel.Text = "Disarm capture"; ArmGlyph.Text = "■"; ArmGlyph.Foreground = (Brush)FindResource("MagentaBrush");
                SetStatusText("● REC ARMED", "live replay buffer — hit your hotkey to save a clip");
                RecDot.Fill = (Brush)FindResource("GreenBrush"); _blinkRec.Start(); _clock.Start();
                Mascot.SetState(MascotState.Recording);
                SetBubble("Clip says:", "We're rolling! Play your game — when something epic happens, hit the hotkey and I'll rewind the buffer for you.");
                _tray?.SetArmed(true);
                // Entering Armed is the point where auto-clip starts, because ApplyAutoToCapture
                // requires the Armed state.
                ApplyAutoToCapture();
                break;
            case ClipperState.Saving:
                SetStatusText("SAVING CLIP…", "rendering from the replay buffer");
                Mascot.SetState(MascotState.Saving);
                break;
            case ClipperState.Idle:
                ArmLabel.Text = "Arm capture"; ArmGlyph.Text = "●"; ArmGlyph.Foreground = new SolidColorBrush(Color.FromRgb(0x9F, 0xE0, 0xA2));
                SetStatusText("IDLE", "capture disarmed — press ARM to start");
                RecDot.Fill = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)); _blinkRec.Stop(); _clock.Stop();
                TimerText.Text = "00:00";
                Mascot.SetState(MascotState.Idle);
                _tray?.SetArmed(false);
                // Leaving Armed stops the integration and detection, so no trigger can fire while
                // idle.
                _integ?.Stop();
                _detect.Stop();
                UpdateAutoUi();
                break;
            // Error leaves the arm button label as it was, so ToggleArm's else branch re-arms from
            // here.
            case ClipperState.Error:
                SetStatusText("⚠ ERROR", "something went wrong — check Clip's tip");
                RecDot.Fill = (Brush)FindResource("MagentaBrush");
                Mascot.SetState(MascotState.Error);
                _tray?.SetArmed(false);
                _integ?.Stop();
                _detect.Stop();
                break;
        }
    }

    private void OnClipSaved(ClipSavedEventArgs ev)
    {
        // The Saved pose lasts 2.2 s, after which the task below restores the pose for the current
        // state.
        Mascot.SetState(MascotState.Saved);
        SetBubble("Clip says:", $"Saved! {ev.FileName} ({ev.SizeBytes / 1_000_000.0:0.0} MB, ~{ev.ApproxDuration.TotalSeconds:0}s). Nice one — keep playing!");
        _tray?.ShowBalloon("Clip saved!", ev.FileName, 2200);
        RefreshClips();
        try
        {
            // The overlay is recreated if it is null, and any failure showing it is ignored so the
            // save result still stands.
            _overlay ??= new SavedOverlayWindow();
            _overlay.DisplayIndex = _settings.CaptureDisplayIndex;   // pop on the monitor being captured
            _overlay.Pop("Clip saved!\n" + ev.FileName);
        }
        catch { }
        // after the saved flash, fall back to the right idle/recording state
        _ = Task.Delay(2200).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            // The state is checked when the delay ends, so it reflects a disarm that happened
            // during the flash.
            Mascot.SetState(ResolveIdleState());
        }));
    }

    private MascotState ResolveIdleState() => _cap?.State == ClipperState.Armed ? MascotState.Recording : MascotState.Idle;

    private void OnError(string msg)
    {
        Mascot.SetState(MascotState.Error);
        SetBubble("Clip says:", "Yikes, an error: " + ShortMessage(msg));
        SetStatusText("⚠ ERROR", ShortMessage(msg));
        _tray?.ShowBalloon("clippy error", ShortMessage(msg), 2200);
        RefreshClips();
    }

    /// <summary>
    /// Keeps only the first line and cuts it at 110 characters plus an ellipsis: a 150-character
    /// first line becomes 110 characters and "…"; null or empty gives "".
    /// </summary>
    private static string ShortMessage(string m) => string.IsNullOrEmpty(m) ? "" : (m.Split('\n')[0].Length > 110 ? m.Split('\n')[0][..110] + "…" : m.Split('\n')[0]);

    private void SetStatusText(string state, string sub)
    {
        StateText.Text = state;
        SubText.Text = sub;
    }

    private void SetBubble(string who, string text)
    {
        BubbleTitle.Text = who;
        BubbleText.Text = text;
    }

    private void UpdateClock()
    {
        // When ArmedSince is null the text is left unchanged; 90 s shows "01:30", while 75 minutes
        // shows "01:15:00".
        if (_cap?.ArmedSince is DateTime since)
        {
            TimeSpan el = DateTime.Now - since;
            TimerText.Text = el.TotalHours >= 1 ? el.ToString(@"hh\:mm\:ss") : el.ToString(@"mm\:ss");
        }
    }

    /// <summary>
    /// The list is rebuilt from scratch on each call and shows at most six rows in the order
    /// ListClips returns, while the count and total size below cover every clip.
    /// </summary>
    private void RefreshClips()
    {
        ClipsList.Children.Clear();
        var clips = ClipLibrary.ListClips(_settings.SaveFolder);
        foreach (ClipInfo c in clips.Take(6))
        {
            var row = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x80, 0x14, 0x0A, 0x2E)),
                BorderBrush = (Brush)FindResource("PurpleBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 0, 5),
                Cursor = Cursors.Hand
            };
            // text + a per-row Share button, laid out side by side
            var bodyStack = new StackPanel();
            bodyStack.Children.Add(new TextBlock
            {
                Text = c.FileName, FontFamily = new FontFamily("Consolas"), FontSize = 11, Foreground = (Brush)FindResource("CyanBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 230
            });
            bodyStack.Children.Add(new TextBlock
            {
                Text = $"{c.Created:MMM d HH:mm}  •  {c.SizeText}", FontFamily = new FontFamily("Consolas"), FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(0x7A, 0x6B, 0xA8))
            });

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(bodyStack, 0);
            grid.Children.Add(bodyStack);

            var shareBtn = new Button
            {
                Content = "Share", Style = (Style)FindResource("NeonButton"), Padding = new Thickness(8, 2, 8, 2),
                FontSize = 10, Cursor = Cursors.Hand, ToolTip = "Share this clip with a temporary P2P link"
            };
            Grid.SetColumn(shareBtn, 1);
            // Each row's lambdas capture that iteration's clip, so every button shares its own
            // file.
            shareBtn.Click += (_, _) => ShareClip(c.FilePath);
            // the row Border also LMB-opens the file; make the button swallow the click first
            shareBtn.MouseLeftButtonUp += (_, e) => e.Handled = true;
            grid.Children.Add(shareBtn);
            row.Child = grid;

            // Clicking anywhere else on the row opens the clip with OpenFile.
            row.MouseLeftButtonUp += (_, _) => ClipLibrary.OpenFile(c.FilePath);
            ClipsList.Children.Add(row);
        }

        if (clips.Count == 0)
        {
            ClipsList.Children.Add(new TextBlock
            {
                Text = "no clips yet — go make some!", FontFamily = new FontFamily("Consolas"), FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x7A, 0x6B, 0xA8))
            });
        }
        // The disk total comes from the folder itself, not from the six rows shown.
        long bytes = ClipLibrary.TotalSize(_settings.SaveFolder);
        DiskText.Text = $"{clips.Count} clip(s)  •  {bytes / 1_000_000.0:0.0} MB on disk";
    }

    // ------------------------------------------------------------------
    // UI events
    // ------------------------------------------------------------------
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) { DragMove(); } }
    private void BtnMin_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Same rule as OnClosing: hide to the tray unless the app is really exiting.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.MinimizeToTrayOnClose && !_reallyExit) { Hide(); _tray?.ShowBalloon("clippy", "Still recording in the tray! Click the icon to reopen.", 2200); }
        else { ExitApp(); }
    }

    private void BtnArm_Click(object sender, RoutedEventArgs e) => ToggleArm();
    private void BtnSave_Click(object sender, RoutedEventArgs e) => _ = DoSaveAsync();
    private void BtnFolder_Click(object sender, RoutedEventArgs e) => ClipLibrary.OpenInExplorer(_settings.SaveFolder);

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow(_settings) { Owner = this };
        // Settings are saved only when the dialog returns true; cancelling changes nothing.
        if (win.ShowDialog() == true)
        {
            _settings.Save();
            HotkeyText.Text = _settings.Hotkey;
            BufferText.Text = $"buffer: {_settings.BufferLengthSeconds}s · {_settings.Framerate}fps";
            RegisterHotkey();
            // The integration is rebuilt first so a changed mode takes effect before capture
            // restarts.
            RebuildIntegration();
            UpdateAutoUi();
            if (_cap is not null && (_cap.State == ClipperState.Armed || _cap.State == ClipperState.Arming))
            {
                // restart the pipeline so the new options take effect
                SetBubble("Clip says:", "Settings changed — restarting capture with your new options!");
                // The integration is stopped before capture; after Start, the new Armed event runs
                // ApplyAutoToCapture, which starts it again.
                _integ?.Stop();
                _cap.Stop();
                // Blocks the UI thread for 150 ms between Stop and Start.
                Thread.Sleep(150);
                _cap.Start();
            }
            else
            {
                // When not armed, this only re-applies auto-clip, which leaves the integration
                // stopped and shows the waiting note.
                ApplyAutoToCapture();
            }
        }
    }

    /// <summary>
    /// The old integration is disposed before the new one is created, and both handlers are
    /// attached again because they belong to each instance.
    /// </summary>
    private void RebuildIntegration()
    {
        _integ?.Dispose();
        _integ = CreateIntegration(EffectiveMode());
        _integ.Triggered += (_, ev) => Dispatcher.BeginInvoke(() =>
        {
            SetBubble("Clip says:", "Auto-clip! Detected \"" + ev.Keyword + "\" — saving it.");
            _tray?.ShowBalloon("Auto-clip!", "\"" + ev.Keyword + "\" detected", 2200);
            _ = DoSaveAsync(ev.Keyword);
        });
        _integ.StatusChanged += (_, st) => Dispatcher.BeginInvoke(() =>
        { if (_integ!.Running) { AutoText.Text = "auto: " + st; } });
    }

    private void ShowFromTray() { Show(); WindowState = WindowState.Normal; Activate(); }
    /// <summary>
    /// Sets the flag first so closing no longer redirects to the tray, then stops the timers and
    /// disposes services before Shutdown.
    /// </summary>
    private void ExitApp()
    {
        _reallyExit = true;
        _clock.Stop(); _blinkRec.Stop(); _detect.Stop();
        _hotkey?.Dispose();
        _cap?.Dispose();
        _integ?.Dispose();
        _sharing?.Stop();
        _tray?.Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Cancelling the close keeps capture and the tray icon alive with the window hidden.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_settings.MinimizeToTrayOnClose && !_reallyExit)
        {
            e.Cancel = true;    // keep recording in the tray
            Hide();
            _tray?.ShowBalloon("clippy", "Still recording in the tray!", 2200);
        }
        else { ExitApp(); }
        base.OnClosing(e);
    }
}
