/*
 * Keeps one tray icon whose context menu and double-click forward to four callbacks supplied by
 * the owner, and draws that icon in code from the armed state. SetArmed swaps in a newly drawn
 * icon and tooltip and disposes the previous icon, and Dispose hides the icon before releasing it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace clippy.Core;

/// <summary>
/// Tray icon (WinForms NotifyIcon) with a right-click menu.
/// </summary>
public sealed class TrayController : IDisposable
{
    private readonly NotifyIcon _icon;
    /// <summary>
    /// The menu items only invoke these callbacks, so what Show, Save, Arm / Disarm and Exit
    /// actually do is decided by the owner.
    /// </summary>
    private readonly Action _onShow, _onSave, _onArmToggle, _onExit;
    private bool _armed;

    /// <summary>
    /// Frees the native icon handle that GetHicon creates in MakeIcon.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr hIcon);

    public TrayController(Action onShow, Action onSave, Action onArmToggle, Action onExit)
    {
        _onShow = onShow; _onSave = onSave; _onArmToggle = onArmToggle; _onExit = onExit;

        // The icon is visible from construction and starts with the unarmed drawing.
        _icon = new NotifyIcon { Text = "clippy", Visible = true, Icon = MakeIcon(false) };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Show clippy", null, (_, _) => _onShow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Save clip", null, (_, _) => _onSave());
        menu.Items.Add("Arm / Disarm", null, (_, _) => _onArmToggle());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => _onExit());
        _icon.ContextMenuStrip = menu;
        // A double-click does the same as Show clippy.
        _icon.DoubleClick += (_, _) => _onShow();
    }

    public void SetArmed(bool armed)
    {
        _armed = armed;
        // The old icon is disposed only after the new one is assigned, so the NotifyIcon never
        // points at a disposed icon.
        var old = _icon.Icon;
        _icon.Icon = MakeIcon(armed);
        old?.Dispose();
        _icon.Text = armed ? "clippy - RECORDING" : "clippy - ready";
    }

    public void ShowBalloon(string title, string body, int timeout = 2200)
    {
        // Balloon failures are swallowed, so showing a notification cannot throw into the caller.
        try { _icon.BalloonTipTitle = title; _icon.BalloonTipText = body; _icon.ShowBalloonTip(timeout); } catch { }
    }

    private static Icon MakeIcon(bool armed)
    {
        // Draws a 32x32 face: a dark box with an accent outline and two white eyes with accent
        // pupils. The accent is pink when armed and cyan otherwise, and a red dot at the top right
        // appears only when armed.
        using var bmp = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        var accent = armed ? Color.FromArgb(255, 43, 214) : Color.FromArgb(0, 240, 255);
        using var dark = new SolidBrush(Color.FromArgb(20, 10, 46));
        g.FillRectangle(dark, 3, 8, 26, 18);
        using var pen = new Pen(accent, 2.5f);
        g.DrawRectangle(pen, 3, 8, 26, 18);
        using var white = new Pen(Color.White, 1.6f);
        g.DrawEllipse(white, 8, 12, 7, 7);     // left eye
        g.DrawEllipse(white, 17, 12, 7, 7);    // right eye
        using var pupil = new SolidBrush(accent);
        g.FillEllipse(pupil, 10.5f, 14.5f, 2f, 2f);
        g.FillEllipse(pupil, 19.5f, 14.5f, 2f, 2f);
        using var rec = new SolidBrush(Color.FromArgb(255, 60, 90));
        if (armed) g.FillEllipse(rec, 22, 2, 8, 8); // rec dot
        // GetHicon creates a native handle that Icon.FromHandle does not take ownership of, so the
        // icon returned is an owned copy and that handle is destroyed.
        IntPtr hicon = bmp.GetHicon();
        using var unowned = Icon.FromHandle(hicon);
        var icon = (Icon)unowned.Clone();
        DestroyIcon(hicon);
        return icon;
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the tray before the icon and the NotifyIcon are
        // released; errors during shutdown are ignored.
        try { _icon.Visible = false; _icon.Icon?.Dispose(); _icon.Dispose(); } catch { }
    }
}
