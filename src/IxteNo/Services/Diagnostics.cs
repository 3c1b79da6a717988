/*
 * Builds a support report of checks about this computer and how the program is running: system
 * version, architecture, how the window opened, the WebView2 runtime, fallback browsers, free disk
 * space, port and network, licence, server reachability and the tail of the window log. Each check
 * becomes an Item with a level ("ok", "warn", "bad" or "info") and an optional hint, appended in a
 * fixed order. The same list is then flattened into a plain text block for pasting to support.
 * BuildAsync reads the static WindowMode, so the report shows whatever mode was stored before the
 * call.
 */
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace IxteNo.Services;

public static class Diagnostics
{
    /// <summary>Qual modo de janela o programa usou de fato: webview2, edge-app, chrome-app ou navegador.</summary>
    public static string WindowMode { get; set; } = "desconhecido";

    public static DateTime PageSeenAt { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Any value outside the four known modes, including the initial "desconhecido", falls to the
    /// not-yet-identified text.
    /// </summary>
    private static string ModeText() => WindowMode switch
    {
        "webview2"   => "Janela própria do programa (WebView2)",
        "edge-app"   => "Edge em modo aplicativo (plano B)",
        "chrome-app" => "Chrome em modo aplicativo (plano B)",
        "navegador"  => "Navegador comum, em aba",
        _            => "Ainda não identificado",
    };

    /// <summary>Diagnóstico do programa: o que foi detectado sobre este computador e como o programa está funcionando.</summary>
    public static async Task<(List<Item> Items, string Text)> BuildAsync(int port, bool lan, LicenseService lic)
    {
        var items = new List<Item>();
        // Local helper. The level defaults to "info" with no hint, so plain facts get no tag in
        // the text report.
        void Add(string l, string v, string lv = "info", string? h = null) => items.Add(new Item(l, v, lv, h));

        // ToString(3) keeps major.minor.build. If the assembly has no version, "?" is shown.
        Add("IxteNo", typeof(Diagnostics).Assembly.GetName().Version?.ToString(3) ?? "?");

        // ---------- Sistema ----------
        var v = Environment.OSVersion.Version;
        // Non-Windows systems always pass; on Windows only the major version is compared. For
        // example, Windows 8.1 reports 6.3, so it is marked bad with the upgrade hint.
        bool winOk = !OperatingSystem.IsWindows() || v.Major >= 10;          // Windows 10 ou posterior (inclui Windows 11)
        Add("Sistema", System.Runtime.InteropServices.RuntimeInformation.OSDescription + $" (compilação {v.Build})",
            winOk ? "ok" : "bad",
            winOk ? null : "Este programa precisa de Windows 10 ou 11. Em Windows XP, 7, 8 ou 8.1 o computador precisa ser atualizado.");

        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;
        // Only X64 and Arm64 are ok. The 64-bit hint is attached only for X86, so any other
        // architecture is marked bad without a hint.
        Add("Arquitetura", arch.ToString(), arch is System.Runtime.InteropServices.Architecture.X64 or System.Runtime.InteropServices.Architecture.Arm64 ? "ok" : "bad",
            arch == System.Runtime.InteropServices.Architecture.X86 ? "O programa precisa de Windows de 64 bits." : null);

        // ---------- Como a janela abriu ----------
        string win = WindowMode == "webview2" ? "ok" : WindowMode is "edge-app" or "chrome-app" ? "warn" : "info";
        // Only "webview2" is ok, and the two app-mode fallbacks warn. A plain browser tab or an
        // unknown mode stays informational with no hint.
        Add("Janela do programa", ModeText(), win,
            win == "warn" ? "A janela própria não abriu e o programa usou o plano B. Veja o registro abaixo." : null);

        // WebView2 runtime (Evergreen) — o mais comum de faltar em Windows antigo
        try
        {
            // Throws when the runtime is missing or broken. The catch below appends the exception
            // message to the reinstall hint.
            var ver = CoreWebView2Environment.GetAvailableBrowserVersionString();
            Add("WebView2 (motor da janela)", ver, "ok");
        }
        catch (Exception ex)
        {
            Add("WebView2 (motor da janela)", "não encontrado ou com defeito", "bad",
                "Reinstale o \"Microsoft Edge WebView2 Runtime\" (instalador Evergreen, no site da Microsoft) e reinicie o Windows. " + ex.Message);
        }

        // Navegadores do plano B
        if (OperatingSystem.IsWindows())
        {
            // Falls back to the default folder names when the environment variables are absent.
            // Each browser is looked up under both Program Files folders.
            var pf  = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
            var pfx = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)";
            bool edge  = File.Exists(Path.Combine(pfx, @"Microsoft\Edge\Application\msedge.exe"))
                      || File.Exists(Path.Combine(pf,  @"Microsoft\Edge\Application\msedge.exe"));
            bool chrome = File.Exists(Path.Combine(pf,  @"Google\Chrome\Application\chrome.exe"))
                       || File.Exists(Path.Combine(pfx, @"Google\Chrome\Application\chrome.exe"));
            // Warns only when neither Edge nor Chrome is found.
            Add("Navegadores para o plano B", $"Edge: {(edge ? "sim" : "não")} · Chrome: {(chrome ? "sim" : "não")}",
                edge || chrome ? "ok" : "warn");
        }

        // Disco dos dados
        try
        {
            // Resolves the data folder to its drive root. A null root gives 0 GB and therefore
            // "bad". Thresholds: under 1 GB is bad, 1 to under 5 GB warns with the hint, 5 GB or
            // more is ok; for example, 3.2 GB warns.
            var root = Path.GetPathRoot(Path.GetFullPath(AppPaths.Data));
            var d = root == null ? null : new DriveInfo(root);
            double gb = d == null ? 0 : d.AvailableFreeSpace / 1024.0 / 1024 / 1024;
            Add("Pasta dos dados", $"{AppPaths.Data} · {gb:0.0} GB livres", gb < 1 ? "bad" : gb < 5 ? "warn" : "ok",
                gb < 5 ? "Pouco espaço no disco: as cópias de segurança e as atualizações precisam de espaço." : null);
        }
        catch { Add("Pasta dos dados", AppPaths.Data); }

        // Rede / porta
        Add("Porta e rede", $"porta {port} · acesso pela rede {(lan ? "ligado" : "desligado")}");
        Add("Código do computador", LicenseService.MachineId());

        // Licença
        try
        {
            // Status is preferred over State for display. Blocked forces "bad", the states "ok"
            // and "trial" are ok, and anything else warns. If Check throws, the licence line is
            // simply left out.
            var li = lic.Check();
            var txt = li.Status ?? li.State;
            var lvl = li.Blocked ? "bad" : li.State is "ok" or "trial" ? "ok" : "warn";
            Add("Licença", txt, lvl, li.Message);
        }
        catch { }

        // Servidor
        try
        {
            // A 6-second timeout bounds the wait. Only the elapsed time is reported and the status
            // code is not read, so any HTTP response counts as a reply.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Resolving "/" against ApiBase yields the host root, dropping any path that ApiBase
            // carries.
            using var r = await http.GetAsync(new Uri(new Uri(OnlineLicense.ApiBase), "/").ToString());
            Add("Servidor Zentrix", $"respondeu em {sw.ElapsedMilliseconds} ms", "ok");
        }
        catch
        {
            Add("Servidor Zentrix", "sem resposta", "warn",
                "Sem internet, ou um bloqueio de rede/antivírus impede o acesso. Licença e suporte precisam dele.");
        }

        // Erro gravado pela última vez na janela
        var wlogPath = Path.Combine(AppPaths.Logs, "webview2.log");
        string? lastWin = null;
        // Reads the whole log and keeps its last 4 lines in their original order. A read error
        // leaves lastWin null, so no log row is added.
        try { if (File.Exists(wlogPath)) lastWin = string.Join("\n", File.ReadLines(wlogPath).Reverse().Take(4).Reverse()); } catch { }
        if (lastWin != null) Add("Registro da janela (webview2.log)", lastWin, "warn");

        // Texto para colar no suporte
        var sb = new StringBuilder("Diagnóstico do IxteNo — " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + "\n");
        // Newlines inside values become " | " so each item stays on one line. Bad and warn items
        // get a tag for support.
        foreach (var it in items)
            sb.Append("- ").Append(it.Label).Append(": ").Append(it.Value.Replace("\n", " | "))
              .Append(it.Level == "bad" ? "  [PROBLEMA]" : it.Level == "warn" ? "  [ATENÇÃO]" : "")
              .Append('\n');

        return (items, sb.ToString());
    }

    /// <summary>
    /// Level holds one of the strings used above; Hint is shown only when set.
    /// </summary>
    public record Item(string Label, string Value, string Level, string? Hint = null);
}
