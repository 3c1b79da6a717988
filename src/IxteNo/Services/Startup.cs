using Microsoft.Win32;

namespace IxteNo.Services;

/// <summary>
/// "Abrir ao iniciar o Windows": uma entrada no registro do usuário aponta
/// para este programa.
/// </summary>
public static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Liga a entrada (grava o caminho atual do programa).</summary>
    public static void Enable()
    {
        if (!OperatingSystem.IsWindows())
            return;
        var exe = Environment.ProcessPath;
        using var k = Registry.CurrentUser.OpenSubKey(RunKey, true);
        // The path is quoted so a folder with spaces stays one argument, and --background marks a
        // start made at Windows logon.
        k?.SetValue("IxteNo", $"\"{exe}\" --background");
    }

    /// <summary>Desliga a entrada (ausente, igual é concluído).</summary>
    public static void Disable()
    {
        if (!OperatingSystem.IsWindows())
            return;
        using var k = Registry.CurrentUser.OpenSubKey(RunKey, true);
        // Passing false makes a missing value a no-op instead of an exception, so disabling twice
        // is harmless.
        k?.DeleteValue("IxteNo", false);
    }

    /// <summary>
    /// Traz a janela do app para frente. Sem janela, abre uma; com janela,
    /// espera a página dar sinal de vida recente e, se ela não responder em
    /// cerca de dez segundos, abre uma janela nova.
    /// </summary>
    public static void OpenAppWindow(int port)
    {
        var h = WindowTools.FindAppWindow();
        if (h == IntPtr.Zero)
        {
            LaunchAppWindow(port);
            return;
        }
            // Espera a página responder antes de levá-la à frente; sem página
            // respondendo, abre janela nova.
            _ = Task.Run(async () =>
            {
                // 20 tries at 500 ms each gives a wait of about ten seconds before giving up on
                // the existing window.
                for (int i = 0; i < 20; i++)
                {
                    // The page counts as alive only if it reported within the last 8 seconds; an
                    // older signal means the window may be stale.
                    if (DateTime.UtcNow - Diagnostics.PageSeenAt < TimeSpan.FromSeconds(8))
                    {
                        // The handle is looked up again because the window may have changed during
                        // the wait.
                        WindowTools.BringToFront(WindowTools.FindAppWindow());
                        return;
                    }
                    await Task.Delay(500);
                }
                LaunchAppWindow(port);
            });
    }

    /// <summary>Abre a loja no Edge/Chrome em modo app; sem nenhum deles, no navegador padrão.</summary>
    static void LaunchAppWindow(int port)
    {
        var url = $"http://localhost:{port}";
        var pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? "C:\\Program Files";
        var pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "C:\\Program Files (x86)";
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The order sets the preference: Edge (x86, then 64-bit), then Chrome in both Program
        // Files and per-user installs. The first file that exists and starts wins.
        string[] cand = {
                Path.Combine(pf86, "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(pf, "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(pf, "Google\\Chrome\\Application\\chrome.exe"),
                Path.Combine(pf86, "Google\\Chrome\\Application\\chrome.exe"),
                Path.Combine(local, "Google\\Chrome\\Application\\chrome.exe"),
            };
        foreach (var exe in cand)
        {
            if (!File.Exists(exe))
                continue;
            try
            {
                // The executable is started directly, without the shell, so --app opens a
                // frameless app window.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--app=" + url) { UseShellExecute = false });
                Diagnostics.WindowMode = exe.Contains("msedge", StringComparison.OrdinalIgnoreCase) ? "edge-app" : "chrome-app";
                return;
            }
            catch { }
        }
        OpenBrowser(port);
    }
    /// <summary>Abre a loja no navegador padrão.</summary>
    public static void OpenBrowser(int port)
    {
        Diagnostics.WindowMode = "navegador";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"http://localhost:{port}") { UseShellExecute = true });
        }
        catch { }
    }
    /// <summary>
    /// Reinicia o programa: abre uma cópia nova com --restart e encerra esta
    /// imediatamente.
    /// </summary>
    public static void Restart()
    {
        // The new copy starts before this one exits. Exit(0) ends at once, skipping any remaining
        // shutdown work.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, "--restart") { UseShellExecute = true });
        Environment.Exit(0);
    }

    /// <summary>
    /// Libera a porta no firewall do Windows (regra de entrada TCP, perfil
    /// privado) por um prompt de administrador (UAC). Retorna se a regra foi
    /// aplicada; falha e negativa de UAC voltam falso.
    /// </summary>
    public static bool OpenFirewall(int port)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            var a = $"advfirewall firewall add rule name=\"IxteNo {port}\" dir=in action=allow protocol=TCP localport={port} profile=private";
            // The runas verb needs UseShellExecute = true to show the UAC prompt. Declining the
            // prompt throws, and the catch returns false.
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", a) { Verb = "runas", UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
            using var p = System.Diagnostics.Process.Start(psi);
            // The wait is capped at 20 s. If netsh is still running, reading ExitCode throws and
            // the catch returns false.
            p?.WaitForExit(20000);
            return p?.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
