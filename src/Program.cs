using System.Reflection;
using Microsoft.AspNetCore.Authentication;
using IxteNo.Services;
using Velopack;

internal partial class Program
{
    static async Task MainAsync(string[] args)
    {
        // Hooks de ciclo de vida do Velopack: registram a inicialização com o Windows
        // na instalação/atualização e removem o registro na desinstalação.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(v => SetStartup(v.ToString()))
            .OnAfterUpdateFastCallback(v => SetStartup(v.ToString()))
            .OnBeforeUninstallFastCallback(_ => SetStartup(null))
            .Run();
        // Runs before the database is opened so the data folder exists when Database creates its
        // file.
        AppPaths.Ensure();
        bool background = args.Contains("--background");

        // Uma instância só: um mutex detecta a instância existente e a segunda só
        // reabre a interface. O --restart espera a instância antiga terminar de fechar.
        using var single = new Mutex(false, @"Local\IxteNo.SingleInstance");
        // True only when this process holds the single-instance mutex; every other path below
        // returns before the web host is built.
        bool owned;
        try
        {
            // Only the relaunched process waits (up to 20 seconds) for the old instance to release
            // the mutex; a normal second launch checks once with zero wait and falls through to
            // signalling the running instance.
            owned = single.WaitOne(args.Contains("--restart") ? TimeSpan.FromSeconds(20) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // AbandonedMutexException still hands ownership to this thread, so treating it as
            // owned is correct; without the catch a crashed previous run would block every later
            // start.
            owned = true; // a instância anterior caiu sem soltar: a gente segue assumindo
        }

        // Banco e porta ficam antes do single-instance: a segunda instância precisa
        // da porta para reabrir o navegador.
        var db = new Database();
        db.Migrate();
        // Falls back to 5080 when the setting is missing or not a number, the same default used
        // when comparing ports in the settings endpoint.
        int port = int.TryParse(db.Get("port"), out int p) ? p : 5080;
        bool lan = db.Get("lan") == "1";

        // A second instance never starts the server, because the port is already bound by the
        // first; it only asks the first to show its window.
        if (!owned)
        {
            // Nova instância pedindo para ser mostrada: avisa a que está rodando.
            if (OperatingSystem.IsWindows() && EventWaitHandle.TryOpenExisting(@"Local\IxteNo.Show", out var signal))
                signal.Set();
            else // instância antiga sem o sinal: ao menos reabre a página
                Startup.OpenBrowser(port);
            // Returning here disposes the mutex handle without releasing it, which is fine because
            // this process never owned it.
            return;
        }

        // Created only by the owning instance, so TryOpenExisting in a later launch finds it;
        // AutoReset lets each Set wake the waiting thread exactly once.
        using var showSignal = OperatingSystem.IsWindows()
            ? new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\IxteNo.Show")
            : null;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.WebHost.UseUrls(lan ? $"http://0.0.0.0:{port}" : $"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();

        builder.Services.AddSingleton(db);
        builder.Services.AddSingleton<Users>();
        builder.Services.AddSingleton<People>();
        builder.Services.AddSingleton<Products>();
        builder.Services.AddSingleton<Stock>();
        builder.Services.AddSingleton<Finance>();
        builder.Services.AddSingleton<Cards>();
        builder.Services.AddSingleton<Dre>();
        builder.Services.AddSingleton<Reports>();
        builder.Services.AddSingleton<Fiado>();
        builder.Services.AddSingleton<Drafts>();
        builder.Services.AddSingleton<Inventory>();
        builder.Services.AddSingleton<Exchanges>();
        builder.Services.AddSingleton<Fiscal>();
        builder.Services.AddSingleton<Nfce>();
        builder.Services.AddSingleton<Cash>();
        builder.Services.AddSingleton<PayMethods>();
        builder.Services.AddSingleton<Returns>();
        builder.Services.AddSingleton<ProductImport>();
        builder.Services.AddSingleton<Sales>();
        builder.Services.AddSingleton<Purchases>();
        builder.Services.AddSingleton<BackupService>();
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton<OnlineLicense>();
        builder.Services.AddSingleton<SupportService>();
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<UpdateService>();
        ConfigureServices(builder);

        var app = builder.Build();
        app.Services.GetRequiredService<OnlineLicense>().StartBackground();
        app.Use(async (ctx, next) => { if (ctx.Request.Path.StartsWithSegments("/api")) ctx.Response.Headers.CacheControl = "no-store"; await next(); });
        ConfigureApp(app);
        MapRoutes(app.MapGroup("").RequireAuthorization());
        MapAdmin(app);
        MapSystem(app, builder, port, lan);

        var api = app.MapGroup("/api");
        api.MapGet("/ping", (UpdateService up) => new { version = up.CurrentVersion });
        var open = api.MapGroup("").RequireAuthorization();
        open.MapGet("/cep/{cep}", async (string cep, IHttpClientFactory http) =>
        {
            // Keeps only ASCII digits, so "77000-000" becomes "77000000"; anything not eight
            // digits returns an empty object without calling ViaCEP.
            string digits = new string(cep.Where(char.IsAsciiDigit).ToArray());
            if (digits.Length != 8) return Results.Ok(new { });
            try
            {
                var client = http.CreateClient();
                // Five seconds keeps a slow lookup from holding up the registration form.
                client.Timeout = TimeSpan.FromSeconds(5);
                var json = await client.GetStringAsync($"https://viacep.com.br/ws/{digits}/json/");
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                // ViaCEP answers a well-formed but unknown CEP with "erro": true instead of an
                // HTTP error, so this check is needed to return empty.
                if (doc.RootElement.TryGetProperty("erro", out var err) && err.ValueKind == System.Text.Json.JsonValueKind.True) return Results.Ok(new { });
                string Get(string name) => doc.RootElement.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
                return Results.Ok(new { address = Get("logradouro"), district = Get("bairro"), city = Get("localidade"), uf = Get("uf") });
            }
            catch { return Results.Ok(new { }); } // sem internet, o atendimento continua: só não preenche
        });

        // Written once the pipeline is set up so the log records version, port and network mode
        // for this run.
        db.Log("sistema", $"Iniciado (v{app.Services.GetRequiredService<UpdateService>().CurrentVersion}, porta {port}, rede {(lan ? "ligada" : "desligada")}).");
#if WINDOWS
        if (OperatingSystem.IsWindows())
        {
            // With --background the window starts hidden; closing the UI host stops the web
            // application and so ends the process.
            UiHost.Start(port, !background, () => app.Lifetime.StopApplication());
            // Each Set from a later launch wakes this loop once to bring the window forward; as a
            // background thread it does not keep the process alive.
            new Thread(() => { while (showSignal!.WaitOne()) UiHost.Show(); }) { IsBackground = true }.Start();
        }
#endif
        await app.RunAsync();
    }
}
