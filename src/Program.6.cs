using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using IxteNo.Services;
using Velopack;

// Ponto de entrada. CI/benchmark rodam antes (headless); depois ocorre a checagem de instância única e o tray/Kestrel.

AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) Logger.Erro("Falha de execução", ex); };
// Marking the exception observed keeps a faulted fire-and-forget task from escalating after it has
// been logged here.
TaskScheduler.UnobservedTaskException += (_, e) => { Logger.Erro("Tarefa com falha não observada", e.Exception); e.SetObserved(); };

// Velopack install and update hooks may exit the process, so this runs before any mode switch,
// mutex or window.
VelopackApp.Build().SetArgs(args).Run(); // lida com instalar/atualizar/reiniciar — antes de qualquer interface

AppEnv.Load();
// Smoke, demo-reset and benchmark modes return before the single-instance mutex, so they can run
// beside a live instance.
if (Has(args, "--smoke"))
{
    bool ok = await RpcSmoke.Run();
    return ok ? 0 : 1;
}
if (Has(args, "--demo-reset"))
{
    RpcSeed.DemoReset();
    return 0;
}
if (Has(args, "--benchmark"))
{
    var nodb = Has(args, "--nodb");
    bool ok = nodb ? await RpcBenchmark.RunComparativo() : await RpcBenchmark.Run();
    if (!nodb) BenchmarkReport.GenerateHtml();
    return ok ? 0 : 1;
}

// Instância única: se já estiver rodando, apenas traz o RPCONTROLLER para frente e encerra.
using var single = new Mutex(true, "RPCONTROLLER-v0.39.1.0-single-instance", out bool primeira);
// A second launch signals the running instance to show its window and exits; if that instance has
// no event yet, the failure is ignored.
if (!primeira)
{
    try
    {
        using var ev = EventWaitHandle.OpenExisting(MiniHost.ShowEvent);
        ev.Set();
    }
    catch { }
    return 0;
}
if (Has(args, "--no-ui"))
{
    Logger.Aviso("Instância única + --no-ui: encerrando imediatamente (serviço controla a vida).");
    return 0;
}

// The port is picked freshly on each start, so the URL changes between runs; the tray text and
// /api/status report the current one.
var port = Net.FreePort();
var lan = Config.I.Get("rede_compartilhar", "false") == "true";
// "+" binds every interface only when LAN sharing is on; otherwise Kestrel listens on loopback
// alone.
var host = lan ? "+" : "127.0.0.1";
var url = $"http://localhost:{port}";

var b = WebApplication.CreateBuilder(args);
b.Logging.ClearProviders();
b.Logging.AddProvider(new FileLoggerProvider());
b.WebHost.UseUrls($"http://{host}:{port}");

b.Services.AddSingleton(new AppKey());
b.Services.AddSingleton<Database>();
b.Services.AddSingleton<Configuracao>();
b.Services.AddSingleton<LicenseService>();
b.Services.AddSingleton<QuotaService>();
b.Services.AddSingleton<NotificationService>();
b.Services.AddSingleton<EventLogger>();
b.Services.AddSingleton<UpdateService>();
b.Services.AddSingleton<BrandingService>();
b.Services.AddSingleton<WhatsAppService>();
b.Services.AddSingleton<EmailService>();
b.Services.AddSingleton<AppointmentService>();
b.Services.AddSingleton<QueueService>();
b.Services.AddSingleton<WaitlistService>();
b.Services.AddSingleton<PayrollService>();
b.Services.AddSingleton<Finance>();
b.Services.AddSingleton<BackupService>();
b.Services.AddSingleton(_ => new RetencaoService(RpcEnv.RetencaoHoras));
b.Services.AddSingleton(_ => new MonitorRecursos(TimeSpan.FromMilliseconds(RpcEnv.MonitorIntervaloMs)));
b.Services.AddSingleton(_ => new ServerStatus(lan));
// Synchronous body I/O is allowed, so handlers that read request streams synchronously do not
// throw.
b.Services.Configure<KestrelServerOptions>(o => o.AllowSynchronousIO = true);
b.Services.Configure<IISServerOptions>(o => o.AllowSynchronousIO = true);
b.Services.AddResponseCompression();
b.Services.AddAuthentication(R.CookieAuth)
   .AddCookie(R.CookieAuth, o => { o.Cookie.Name = "rp"; o.Cookie.HttpOnly = true; o.Cookie.SameSite = SameSiteMode.Lax; o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest; })
   .AddCookie(RpcAuth.ClienteScheme, o => { o.Cookie.Name = "rpc"; o.Cookie.HttpOnly = true; o.Cookie.SameSite = SameSiteMode.Lax; o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest; o.Cookie.Path = "/cliente"; });
b.Services.AddAuthorization();
b.Services.AddRouting(o => { o.LowercaseUrls = true; o.LowercaseQueryStrings = true; });
b.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = FileUpload.MaxBytes);

var app = b.Build();

// Finaliza de forma limpa (Ctrl+C no console ou encerramento pelo Windows): fecha SQLite e hosts.
void Desligar() => app.Lifetime.StopApplication();
// Cancelling the default Ctrl+C termination lets StopApplication close SQLite and the hosts in
// order.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; Desligar(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => Desligar();

var d = app.Services.GetRequiredService<Database>();
// Schema migration runs before Config.I.Bind and every service that reads or counts tables.
d.Migrate();
d.MigrateAdmins();
new NotificationService(d).MigrateContadores();
new EventLogger(d).MigrateContadores();
new AppointmentService(d).MigrateContadores();
Config.I.Bind(d);
if (RpcEnv.BackupAuto)
{
    try { app.Services.GetRequiredService<BackupService>().Destination = app.Services.GetRequiredService<Configuracao>().Get("backup_path"); } catch { }
}
if (CryptoKeys.PublicKey() == null) Logger.Aviso("Chave de licença não configurada (LICENSE_PUBLIC_KEY): ativação de licenças NÃO validará assinaturas.");
new AppointmentService(d).RestaurarHoras();
new InventoryService(d).RestaurarBaseline();
new QuotaService(d).Recount();
app.Services.GetRequiredService<MonitorRecursos>().Iniciar();
app.Services.GetRequiredService<ServerStatus>().Start(port);
app.Services.GetRequiredService<RetencaoService>().Iniciar();
new BrandingService(app.Services.GetRequiredService<Database>()).MigrateBrand();
app.Services.GetRequiredService<UpdateService>().IniciarAgendado(); // auto-update agendado

RpcActivity.Configurar(d, () => app.Services.GetRequiredService<Configuracao>().Get("auditoria_log_completo", "true") != "false");
// Absorver runs after Configurar so that pending entries are finished with the database and log
// setting already in place.
RpcActivity.Absorver(d); // completa entradas pendentes (ex.: crash durante rebuild do banco)

app.UseResponseCompression();
var mime = RpcMime.Provider();
app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = RpcMime.Disk(), DefaultFileNames = ["index.html"] })
   .Use(RpcMime.PathMime(mime)).Use(RpcMime.MobileRewrite())
   .UseStaticFiles(new StaticFileOptions { FileProvider = RpcMime.Disk(), ContentTypeProvider = mime, OnPrepareResponse = RpcMime.Headers })
   .Use(RpcMime.ServeMissing(mime, app.Environment.WebRootPath)).Use(RpcMime.DownloadDisposition())
   .Use(RpcMime.MimeSniffOnly()).Use(RpcMime.CacheLong())
   .Use(RpcSecurity.For(security => security.CheckBody(RpcSecurity.Limite, RpcSecurity.LimiteMultipart, RpcSecurity.Timeout)))
   .Use(RpcSecurity.Headers());
// Authentication must come after the static-file and security middleware and before the audit
// step, which reads c.User.
app.UseAuthentication();
app.UseAuthorization();

app.Use(async (c, n) =>
{
    // Only authenticated /api calls are audited; everything else passes straight through at the
    // end.
    if (c.Request.Path.StartsWithSegments("/api") && c.User.Identity?.IsAuthenticated == true)
    {
        var start = DateTime.UtcNow;
        var timer = Stopwatch.StartNew();
        var fi = c.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The body limit is raised to 11 MB only while the feature is still writable, meaning the
        // body has not started being read.
        if (fi is { IsReadOnly: false }) fi.MaxRequestBodySize = 11 * 1024 * 1024;
        // Buffering lets the body be rewound and read again for the audit row after the endpoint
        // has consumed it.
        c.Request.EnableBuffering();
        await n();
        timer.Stop();
        // Reading from position zero gets the whole body even if the endpoint left the stream at
        // its end.
        c.Request.Body.Position = 0;

        using var reqSr = new StreamReader(c.Request.Body);
        var bodyStr = await reqSr.ReadToEndAsync();

        if (!string.IsNullOrEmpty(bodyStr))
        {
            try
            {
                using var jb = JsonDocument.Parse(bodyStr);
                // Only a top-level JSON object with one of these keys is replaced; nested fields
                // and non-JSON bodies are stored as they are. Invalid JSON is kept unchanged.
                if (jb.RootElement.ValueKind == JsonValueKind.Object
                    && (jb.RootElement.TryGetProperty("password", out _)
                    || jb.RootElement.TryGetProperty("senha", out _)
                    || jb.RootElement.TryGetProperty("capa", out _)
                    || jb.RootElement.TryGetProperty("key", out _)))
                    bodyStr = "[senha/mídia redigida pelo servidor]";
            }
            catch (JsonException) { }
        }

        // A 100,000-character body keeps its first 65,536 characters plus the marker.
        if (bodyStr.Length > 65536)
            bodyStr = bodyStr[..65536] + "[...truncado por limite de servidor seguro de 64KB]";

        // The status and elapsed time are taken after the endpoint has run; the start time is
        // stored in round-trip "o" format.
        d.Exec($"INSERT INTO {R.T.Auditoria}(usuario,ip,metodo,rota,corpo,status,data,tempo_ms) VALUES(@u,@i,@m,@r,@co,@s,@da,@t)",
            ("u", c.User.Identity?.Name), ("i", c.Connection.RemoteIpAddress?.ToString()), ("m", c.Request.Method), ("r", c.Request.Path.Value),
            ("co", bodyStr), ("s", c.Response.StatusCode), ("da", start.ToString("o")), ("t", (long)timer.Elapsed.TotalMilliseconds));
        return;
    }
    await n();
});

AppDomain.CurrentDomain.SetData("DataDirectory", RpcEnv.DataDir);
var auth = app.Services.GetRequiredService<IAuthenticationSchemeProvider>();
// With no users yet, the client scheme is removed, so /cliente cookie sign-in is off until the
// first user exists.
if (d.Count(R.T.Usu) == 0) { var s = await auth.GetSchemeAsync(RpcAuth.ClienteScheme); if (s != null) auth.RemoveScheme(RpcAuth.ClienteScheme); }
if (d.Count(R.T.Usu) > 0)
{
    Users.EnsureDefault(d);
}

var bootLic = app.Services.GetRequiredService<LicenseService>();
bootLic.AplicarAutoAtivacao();
new LicenseAutoMonitor(bootLic, app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("LicenseAutoMonitor")).Iniciar();
// Seguranca.Enforce is added after the audit step and before every mapped endpoint, so it is
// applied to each route below.
app.Use(Seguranca.Enforce);
app.MapAuth();
app.MapCustomFeatures();
app.MapPublic();
app.MapPortal();
app.MapApiV1();
app.MapPendentesApi();
app.MapUploads();
app.MapGet("/api/status", (Database db, LicenseService lic, UpdateService u, BackupService bk, Finance fi, HttpContext h) =>
{
    AppPaths.Ensure();
    // The newest backup is chosen by file creation time, not by the date in its name.
    var ultimo = new DirectoryInfo(AppPaths.Backups).GetFiles("dados-*.db").OrderByDescending(f => f.CreationTime).FirstOrDefault();
    var enderecos = NetworkInterface.GetAllNetworkInterfaces()
        .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
        .Select(ua => ua.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
        .Select(a => $"http://{a}:{port}")
        .Distinct()
        .ToArray();
    return new
    {
        versao = u.CurrentVersion,
        licenca = lic.Check(),
        lan,
        porta = port,
        enderecos = lan ? enderecos : Array.Empty<string>(),
        ultimoBackup = ultimo == null ? null : new { nome = ultimo.Name, data = ultimo.CreationTime.ToString("yyyy-MM-dd HH:mm") },
        backups = new DirectoryInfo(AppPaths.Backups).GetFiles("dados-*.db").Length,
        backupExterno = new { ativo = bk.Destination != null, destino = bk.Destination, em = db.Get("bk_ext_at"), erro = db.Get("bk_ext_err") },
        financeiro = !lic.Check().Blocked && Users.Level(h.User, "financeiro") >= 1
            ? new { pagar = fi.Summary("pagar"), receber = fi.Summary("receber"), cartoes = fi.CardsDue() }
            : null,
        bancoKb = File.Exists(AppPaths.Db) ? new FileInfo(AppPaths.Db).Length / 1024L : 0L
    };
});
app.MapGet("/", async ctx =>
{
    var p = app.Environment.WebRootPath;
    var html = await File.ReadAllTextAsync(Path.Combine(p, "index.html"));
    ctx.Response.ContentType = "text/html; charset=utf-8";
    // The entry page is served with no-store, so a browser loads the current index.html after an
    // update.
    ctx.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate, max-age=0";
    ctx.Response.Headers.Pragma = "no-cache"; ctx.Response.Headers.Expires = "0";
    await ctx.Response.WriteAsync(html);
});

await app.StartAsync();
// The event is created only after the server has started; a second launch before this point fails
// to open it, and that failure is ignored.
var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, MiniHost.ShowEvent);
// The wait loop runs on a pool thread for the whole process lifetime.
_ = Task.Run(() => { while (showSignal.WaitOne()) UiHost.Show(); });

bool tray = !Has(args, "--no-tray");
if (tray)
{
    const string TrayThread = "RPCONTROLLER-tray";
    var ui = new Thread(() =>
    {
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string ico = AppContext.BaseDirectory + "Resources\\RPCONTROLLER.ico";
        Icon icon; try { icon = System.IO.File.Exists(ico) ? new Icon(ico) : SystemIcons.Application; } catch { icon = SystemIcons.Application; }
        var tb = new NotifyIcon { Icon = icon, Text = "RPCONTROLLER v" + ART.VersaoApp, Visible = false };
        var menu = new ContextMenuStrip();
        void Titulo()
        {
            bool ativo = app.Services.GetRequiredService<LicenseService>().Check().Active;
            tb.Text = (ativo ? "RPCONTROLLER" : "RPCONTROLLER — Ativação necessária") + " — http://localhost:" + port;
        }
        menu.Items.Add(new ToolStripMenuItem("Abrir RPCONTROLLER", null, (_, _) => UiHost.Show()) { Font = new Font(SystemFonts.MenuFont ?? SystemFonts.DefaultFont, FontStyle.Bold) });
        menu.Items.Add(new ToolStripMenuItem("Abrir RPControl — Clientes (só como cliente)", null, (_, _) => UiHost.Show("/cliente/")));
        menu.Items.Add(new ToolStripSeparator());
        tb.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) UiHost.Show(); };
        var pre6 = new ToolStripMenuItem("Pré-venda automática");
        pre6.Click += (_, _) => pre6.Checked = RpcPrevenda.Toggle();
        menu.Items.Add(pre6);
        menu.Items.Add(new ToolStripMenuItem("Criar atalhos (Área de trabalho + Menu Iniciar)", null, (_, _) =>
        {
            try { Atalhos.TentarCriarSeFaltar(); MessageBox.Show("Atalhos criados (Área de trabalho e Menu Iniciar).", "RPCONTROLLER", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch (Exception ex) { MessageBox.Show(ex.Message, "RPCONTROLLER", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }));
        // Exiting hides the icon first, then stops the host, so the main WaitForShutdownAsync
        // returns.
        menu.Items.Add(new ToolStripMenuItem("Sair do RPCONTROLLER", null, (_, _) => { tb.Visible = false; Desligar(); Application.ExitThread(); }));
        menu.Opening += (_, _) => { pre6.Checked = RpcPrevenda.Enabled; Titulo(); };
        tb.ContextMenuStrip = menu;
        Titulo();
        tb.Visible = true;
        // Garantia de visibilidade: algumas máquinas/Windows podem ignorar o estado inicial Visible=true em apps portáteis/assinados.
        var firstVisible = new System.Threading.Timer(_ => { try { tb.Visible = true; } catch { } }, null, 900, Timeout.Infinite);
        try { Application.Run(); } finally { firstVisible.Dispose(); tb.Visible = false; tb.Dispose(); }
    }) { Name = TrayThread, IsBackground = true };
    // WinForms menus and the tray icon need a single-threaded apartment.
    ui.SetApartmentState(ApartmentState.STA);
    ui.Start();
}
else
{
    Logger.Info($"Console: {url}  (lan={lan})");
}
await app.WaitForShutdownAsync();
showSignal.Dispose();
await app.DisposeAsync();
return 0;

static bool Has(string[] a, string flag) => a.Any(x => string.Equals(x, flag, StringComparison.OrdinalIgnoreCase));
