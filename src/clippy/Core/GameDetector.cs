using System.Diagnostics;
using System.Runtime.InteropServices;

namespace clippy.Core;

/// <summary>
/// Tells which supported game owns the foreground window, so "auto" mode can pick its best
/// auto-clip integration.
/// </summary>
public static class GameDetector
{
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    /// <summary>
    /// (mode, game name, process name) of the foreground window; ("ocr", "OCR", "") when it is no
    /// supported game or can't be read.
    /// </summary>
    public static (string mode, string name, string proc) Detect()
    {
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
            if (pid == 0) return ForProcess("");
            using var p = Process.GetProcessById((int)pid);
            return ForProcess(p.ProcessName);
        }
        catch { return ForProcess(""); }
    }

    internal static (string mode, string name, string proc) ForProcess(string proc)
    {
        string p = proc.ToLowerInvariant();
        if (p == "aces") return ("warthunder", "War Thunder", proc);
        if (p == "dayz" || p.StartsWith("dayz_x64")) return ("dayz", "DayZ", proc);
        if (p.StartsWith("valorant")) return ("valorant", "Valorant", proc);
        return ("ocr", "OCR", "");
    }
}
