using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace clippy.Core;

/// <summary>
/// A system-wide hotkey (RegisterHotKey on the UI thread), parsed from text such as "Ctrl+Shift+F9".
/// </summary>
public sealed class GlobalHotkey : IDisposable
{
    public const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8;
    private const uint ModNoRepeat = 0x4000;
    private const int WmHotkey = 0x0312;
    private static int _nextId = 0x4C00;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>Modifier flags (ModAlt, ModControl, ModShift, ModWin) and a Windows virtual-key code.</summary>
    public readonly record struct Combo(uint Modifiers, uint Vk);

    private int _id;

    public event EventHandler? Pressed;

    /// <summary>
    /// Reads "Ctrl+Alt+Shift+Win+KEY" in any order and case; KEY is a letter, a digit, F1-F24 or
    /// one of a few named keys. Vk is 0 when the text names no key.
    /// </summary>
    public static Combo Parse(string text)
    {
        uint mods = 0, vk = 0;
        foreach (var raw in (text ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string k = raw.ToUpperInvariant();
            switch (k)
            {
                case "CTRL": case "CONTROL": mods |= ModControl; break;
                case "ALT": mods |= ModAlt; break;
                case "SHIFT": mods |= ModShift; break;
                case "WIN": case "WINDOWS": mods |= ModWin; break;
                default: vk = KeyCode(k); break;
            }
        }
        return new Combo(mods, vk);
    }

    private static uint KeyCode(string k)
    {
        if (k.Length == 1 && (char.IsAsciiLetterUpper(k[0]) || char.IsAsciiDigit(k[0]))) return k[0];
        if (k.Length > 1 && k[0] == 'F' && int.TryParse(k[1..], out int f) && f is >= 1 and <= 24) return (uint)(0x70 + f - 1);
        return k switch
        {
            "SPACE" => 0x20,
            "PAGEUP" or "PGUP" => 0x21,
            "PAGEDOWN" or "PGDN" => 0x22,
            "END" => 0x23,
            "HOME" => 0x24,
            "PRINTSCREEN" or "PRTSC" => 0x2C,
            "INSERT" or "INS" => 0x2D,
            "DELETE" or "DEL" => 0x2E,
            "PAUSE" => 0x13,
            _ => 0
        };
    }

    /// <summary>Binds the combo for this thread's message loop; Pressed is raised on that thread.</summary>
    public void Register(Combo combo)
    {
        Unregister();
        int id = Interlocked.Increment(ref _nextId);
        if (!RegisterHotKey(IntPtr.Zero, id, combo.Modifiers | ModNoRepeat, combo.Vk))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "hotkey is taken by another program");
        _id = id;
        ComponentDispatcher.ThreadFilterMessage += OnThreadMessage;
    }

    private void OnThreadMessage(ref MSG msg, ref bool handled)
    {
        if (msg.message == WmHotkey && (int)msg.wParam == _id)
        {
            handled = true;
            Pressed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Unregister()
    {
        if (_id == 0) return;
        ComponentDispatcher.ThreadFilterMessage -= OnThreadMessage;
        UnregisterHotKey(IntPtr.Zero, _id);
        _id = 0;
    }

    public void Dispose() => Unregister();
}
