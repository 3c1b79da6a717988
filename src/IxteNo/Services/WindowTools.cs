/*
 * Finds a visible top-level window titled "IxteNo" (trimmed, ignoring case) that belongs to an
 * msedge or chrome process, and restores and focuses it. FindAppWindow returns IntPtr.Zero off
 * Windows, when nothing matches or on error. Its result can be passed straight to BringToFront,
 * which rejects the zero handle.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace IxteNo.Services;

/// <summary>Achar e trazer a janela nativa do app quando ele já está aberto.</summary>
public static class WindowTools
{
    private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    /// <summary>Janela do app NATIVO: título "IxteNo" (sem diferenciar maiúsculas), visível, de um browser.</summary>
    public static IntPtr FindAppWindow()
    {
        if (!OperatingSystem.IsWindows()) return IntPtr.Zero;
        var found = IntPtr.Zero;
        try
        {
            // The callback returns true to keep enumerating and false to stop at the first match.
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h)) return true;
                var sb = new StringBuilder(256);
                if (GetWindowText(h, sb, sb.Capacity) == 0 || !sb.ToString().Trim().Equals("IxteNo", StringComparison.OrdinalIgnoreCase)) return true;
                GetWindowThreadProcessId(h, out var pid);
                try
                {
                    // The owning process may have exited or be inaccessible; the exception is
                    // swallowed and the window skipped.
                    var name = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;
                    if (name.Equals("msedge", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("chrome", StringComparison.OrdinalIgnoreCase))
                    { found = h; return false; }
                }
                catch { }
                return true;
            }, IntPtr.Zero);
        }
        catch { }
        return found;
    }

    public static bool BringToFront(IntPtr h)
    {
        // The zero handle means FindAppWindow found nothing.
        if (h == IntPtr.Zero) return false;
        try
        {
            if (IsIconic(h)) ShowWindow(h, 9); // SW_RESTORE
            // Returns whether Windows actually moved the window to the foreground, which can be
            // false.
            return SetForegroundWindow(h);
        }
        catch { return false; }
    }
}
