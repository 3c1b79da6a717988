using System.Reflection;
using Microsoft.AspNetCore.Authentication;
using IxteNo.Services;
using Velopack;

internal partial class Program
{
    static async Task Main(string[] args)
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
        builder.Services.AddAuthentication("Cookies").AddCookie(o =>
        {
            o.Cookie.Name = "jalvera_session";
            o.Cookie.HttpOnly = true;
            o.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Strict;
            o.ExpireTimeSpan = TimeSpan.FromDays(365);
            o.SlidingExpiration = true;
            // Runs on every request carrying the cookie, so deactivating a user or changing the
            // stored sid rejects existing sessions at once instead of waiting for the 365-day
            // expiry.
            o.Events.OnValidatePrincipal = async ctx =>
            {
                var db = ctx.HttpContext.RequestServices.GetRequiredService<Database>();
                var id = ctx.Principal?.Claims.FirstOrDefault(c => c.Type == "uid")?.Value;
                var sid = ctx.Principal?.Claims.FirstOrDefault(c => c.Type == "sid")?.Value;
                // Each condition rejects: missing or non-numeric uid, a user that is gone or
                // inactive, or a session id that no longer matches the current one for that user.
                if (id == null || !long.TryParse(id, out var uid) || !db.Exists("SELECT 1 FROM users WHERE id=@0 AND active=1", uid)
                    || Users.Claims(uid)["sid"] != sid)
                    ctx.RejectPrincipal(); // sai do sistema: reabrir pede senha de novo
            };
            // The browser app calls /api with fetch, so a redirect to a login page would come back
            // as HTML; a bare 401 lets the client handle it.
            o.Events.OnRedirectToLogin = ctx => // API sem cookie: 401 para o app redirecionar
            {
                if (ctx.Request.Path.StartsWithSegments("/api")) ctx.Response.StatusCode = 401;
                else ctx.Response.Redirect(ctx.RedirectUri);
                return Task.CompletedTask;
            };
        });
        builder.Services.AddAuthorization(o =>
        {
            // Every endpoint needs a signed-in user unless it opts out, so /ping, /status, /setup,
            // /login and /recover stay reachable only because nothing marks the rest; endpoints in
            // the "open" group repeat the requirement explicitly.
            o.FallbackPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser().Build();
        });

        var app = builder.Build();
        // Cleaning old update files is fire-and-forget so startup does not wait on disk work; its
        // exceptions are not observed.
        _ = Task.Run(() => app.Services.GetRequiredService<UpdateService>().Clean());
        app.Services.GetRequiredService<OnlineLicense>().StartBackground();
        // Static files are served before authentication so the login page and its scripts load
        // without a session; no-store makes the browser fetch fresh assets after an update.
        app.UseDefaultFiles(); app.UseStaticFiles(new Microsoft.AspNetCore.Builder.StaticFileOptions { OnPrepareResponse = c => c.Context.Response.Headers.CacheControl = "no-store, must-revalidate" }); app.UseAuthentication(); app.UseAuthorization();
        // Runs for every non-GET request, including /login and /recover, before the endpoint
        // executes; CheckThrottle receives a null address when RemoteIpAddress is unknown.
        app.Use(async (ctx, next) => { if (ctx.Request.Method != "GET") Users.CheckThrottle(ctx.Connection.RemoteIpAddress?.ToString()); await next(); }); // brute-force conta também nos POSTs que testam senha/recuperação
        app.Use(async (ctx, next) => { if (ctx.Request.Path.StartsWithSegments("/api")) ctx.Response.Headers.CacheControl = "no-store"; await next(); });

        var api = app.MapGroup("/api");
        api.MapGet("/ping", (UpdateService up) => new { version = up.CurrentVersion });
        api.MapGet("/status", (HttpContext ctx, Users users, LicenseService lic, UpdateService up) => new
        {
            hasUser = users.Any(),
            authenticated = ctx.User.Identity?.IsAuthenticated == true,
            name = ctx.User.Identity?.IsAuthenticated == true ? users.Def(users.Id(Users.UserName(ctx.User)))?.Get("name") : null,
            version = up.CurrentVersion,
            license = lic.Info(),
            update = (object?)up.State
        });
        api.MapPost("/setup", (SetupReq q, Users users, Database db) =>
        {
            // Setup is allowed only while there are no users, so this endpoint cannot create a
            // second account once the system is configured.
            if (users.Any()) return Results.BadRequest(new { error = "Usuária já configurada" });
            users.Create(q.Login, q.Name, q.Password); // 1ª usuária já com o papel administrador
            return Results.Ok(new { ok = true });
        });
        api.MapPost("/login", async (LoginReq q, HttpContext ctx, Users users, Database db, BackupService backup) =>
        {
            if (!users.CheckPwd(q.Login, q.Password, out var id))
            {
                // Failures to log the attempt are swallowed so a logging problem never changes the
                // login answer.
                try { backup.LogAccessAttempt(q.Login); } catch { }
                return Results.Json(new { error = "Usuária ou senha inválida" }, statusCode: 401);
            }
            var c = Users.Claims(id);
            var principal = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(c.Select(kv => new System.Security.Claims.Claim(kv.Key, kv.Value)), "Cookies"));
            // IsPersistent keeps the cookie across browser restarts, and sliding expiration renews
            // it on use.
            await ctx.SignInAsync("Cookies", principal, new Microsoft.AspNetCore.Authentication.AuthenticationProperties { IsPersistent = true });
            return Results.Ok(new { ok = true, name = users.Def(id)?.Get("name"), userId = id, isAdmin = Users.IsAdmin(principal), isManag = Users.IsManag(principal), crossList = Users.CrossList(principal),
                firstAccess = users.Def(id)?.Get("recovery_pwd", "") is null or "", // primeiro acesso: guia definir a senha
                ufDefault = db.Get("uf_default", "TO"), typeDefault = db.Get("type_default", "loja fisica"), editDocs = db.Get("edit_docs", "1") == "1", docType = db.Get("doc_type", "modelo2"),
                sellsLabel = db.Get("sells_label", "VENDEDORA"), creditLabel = db.Get("credit_label", "CREDIÁRIO") });
        });
        api.MapPost("/logout", async (HttpContext ctx) => { await ctx.SignOutAsync("Cookies"); return Results.Ok(new { ok = true }); });
        api.MapPost("/recover", (RecoverReq q, Users users, Database db) =>
        {
            var id = users.Id(q.Login);
            var def = users.Def(id);
            // Senha zero só vale antes da 1ª definição: a recuperação é proteção, não trilha
            // paralela de autenticação.
            if (id <= 0 || def?.Get("recovery_pwd", "") is null or "" || def.Get("recovery_pwd") != users.Hash(q.Recovery.Trim(), id))
            {
                try { new BackupService(db).LogAccessAttempt(q.Login); } catch { }
                return Results.BadRequest(new
                {
                    error = "Usuária ou chave de recuperação não confere",
                    empty = users.Def(id)?.Get("recovery_pwd", "") is null or "" // contas antigas sem senha de recuperação: só pelo admin
                });
            }
            users.SetPassword(id, q.Password);
            return Results.Ok(new { ok = true });
        });

        var open = api.MapGroup("").RequireAuthorization();
        open.MapGet("/support/poll", (SupportService s, long? after, long? close) => s.Poll(after, close));
        open.MapPost("/support/open", (SupportOpenReq q, SupportService s) => s.Open(q));
        open.MapPost("/support/message", (SupportMsgReq q, SupportService s) => s.Message(q));
        open.MapPost("/support/signal", (SupportSignalReq q, SupportService s) => s.Signal(q));
        open.MapPost("/support/share", (SupportShareReq q, SupportService s) => s.Share(q));
        open.MapPost("/support/close", (SupportService s) => s.Close());
        open.MapPost("/support/forget", (SupportService s) => s.Forget());

        // ===== perfil e senha (próprio login)
        open.MapPost("/me/profile", (HttpContext ctx, ProfileReq q, Users users) => {
            string me = users.Def(users.Id(Users.UserName(ctx.User)))?.Get("profile", Users.DefaultProfile) ?? Users.DefaultProfile;
            // Rights may be edited by the master user, by a profile whose rights allow it, or
            // through the cross-list rule using the profile carried in the claims.
            bool canRights = Users.IsMaster(ctx.User) || Users.RightsAllowed(me) || (Users.CrossList(ctx.User) && Users.RightsAllowed(Users.Profile(ctx.User)));
            // The Dono profile is left untouched when the caller already holds it; for anyone else
            // the requested profile is first mapped through ResolveProfile.
            if (q.Profile != null && me != Users.OwnerProfile)
            {
                // só o dono pode criar/editar o perfil Dono: nos demais vale o escolhido
                q.Profile = users.ResolveProfile(q.Profile, canRights);
                // A non-Dono caller whose current profile's rights include Dono cannot switch to a
                // different profile, keeping the Dono rights from being altered by anyone but the
                // owner.
                if (q.Profile != Users.OwnerProfile && Users.RightsOf(users.Def(users.Id(Users.UserName(ctx.User)))?.Get("profile", "")).Contains(Users.OwnerProfile))
                    return Results.BadRequest(new { error = "Só o dono do sistema (Dono) pode definir as permissões do Dono." });
            }
            if (q.Rights != null && !canRights)
                return Results.BadRequest(new { error = "Só a dona do sistema pode alterar as Permissões por Usuárias." });
            try { users.PutMe(ctx.User, q.Name, q.Profile, q.Rights); return Results.Ok(new { ok = true }); }
            catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        open.MapPost("/me/password", (HttpContext ctx, PasswordReq q, Users users, Database db) =>
        {
            if (!users.CheckPwd(Users.UserName(ctx.User), q.Current ?? "", out _)) return Results.BadRequest(new { error = "Senha atual incorreta" });
            // The setting defaults to "1", so self-service password change is refused unless key
            // recovery was explicitly turned off.
            if (db.Get("recovery_key", "1") == "1") return Results.BadRequest(new { error = "Com recuperação por chave ligada a senha muda só pelo administrador — desligue na aba Acesso." });
            try { users.SetPassword(users.Id(Users.UserName(ctx.User)), q.New ?? ""); return Results.Ok(new { ok = true }); }
            catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        open.MapPost("/me/password-first", (HttpContext ctx, PasswordReq q, Users users) =>
        {
            var id = users.Id(Users.UserName(ctx.User));
            // Works only while no recovery value exists; once set, the password must go through
            // /me/password or an administrator.
            if (users.Def(id)?.Get("recovery_pwd", "") is not (null or "")) return Results.BadRequest(new { error = "A senha já foi definida." });
            try { users.SetPassword(id, q.New ?? ""); return Results.Ok(new { ok = true }); }
            catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // ===== cadastro de pessoas
        open.MapGet("/people", (People people, string q, string kind, string state, int? page) =>
            new { rows = people.List(q, kind, state, page ?? 0, 200), total = people.Count(q, kind, state), pages = (int)((people.Count(q, kind, state) + 199) / 200) });
        open.MapGet("/people/{id:long}", (long id, People people) => people.Get(id) is { } pr ? Results.Ok(pr) : Results.NotFound());
        open.MapPost("/people", (PersonReq q, People people, Database db) => DbSave.Run(db, () => new { ok = true, id = people.Create(q) })).RequireAuthorization("write");
        open.MapPost("/people/{id:long}", (long id, PersonReq q, People people, Database db) => DbSave.Run(db, () => { people.Update(id, q); return new { ok = true }; })).RequireAuthorization("write");
        open.MapPost("/people/{id:long}/active", (long id, ActiveReq q, People people, Database db) => DbSave.Run(db, () => { people.SetActive(id, q.On); return new { ok = true }; })).RequireAuthorization("write");

        open.MapGet("/product-groups", (Products products) => products.Groups().Select(g => new { id = g.Key, name = g.Value }));
        open.MapPost("/product-groups", (GroupReq q, Products products) => Results.Ok(new { id = products.TouchGroup(q.Name) })).RequireAuthorization("write");

        // ===== estoque: histórico de movimentações
        open.MapGet("/stock/movements", (Stock stock, string f, string t, int? page) =>
        {
            // DateTime.Parse throws on malformed text, so a bad f or t fails the request; an empty
            // or missing value means no bound.
            DateTime? bd = f is { Length: > 0 } ? DateTime.Parse(f) : null;
            DateTime? ad = t is { Length: > 0 } ? DateTime.Parse(t) : null;
            return new { rows = stock.List(bd, ad, false, page ?? 0, 200), total = stock.Count(bd, ad), pages = (int)((stock.Count(bd, ad) + 199) / 200) };
        });
        open.MapPost("/stock/movements", (MovementReq q, Stock stock, Products products, Database db, HttpContext ctx) =>
        {
            if (!products.Exists(q.ProductId)) return Results.BadRequest(new { error = "Produto não cadastrado" });
            // Zero and negative quantities are rejected before anything is written.
            if (q.Quantity <= 0) return Results.BadRequest(new { error = "Informe uma quantidade maior que zero" });
            return DbSave.Run(db, () => new { id = stock.Create(q, ctx.User.Identity?.Name ?? "") }, 0, ctx.User);
        }).RequireAuthorization("write");

        open.MapGet("/purchases", (Purchases purchases, string filter, string q, int? page) =>
        {
            // Any filter outside the listed values becomes the empty filter, so unknown strings
            // never reach the query.
            string f = filter is "open" or "all" or "receivable" or "returned" or "cancel" ? filter : "";
            string qq = q ?? "";
            int p = page ?? 0;
            return new { rows = purchases.List(f, qq, false, p, 200), total = purchases.Count(f, qq), pages = (int)((purchases.Count(f, qq) + 199) / 200) };
        });
        open.MapGet("/drafts", (Drafts drafts, string kind, bool? all) => drafts.List(kind ?? "sale", all == true));
        open.MapGet("/drafts/{id:long}", (long id, Drafts drafts) => drafts.Get(id) is { } dr ? Results.Ok(dr) : Results.NotFound());
        open.MapPost("/drafts", (DraftReq q, Drafts drafts, Database db, HttpContext ctx) =>
            SaveWithBackup(db, ctx, q.Id > 0 ? $"rascunho {q.Kind} #{q.Id}" : $"novo rascunho {q.Kind}", no => { q.NoItemsOk = no; return drafts.Save(q); })).RequireAuthorization("write");
        open.MapPost("/drafts/{id:long}", (long id, DraftReq q, Drafts drafts, Database db, HttpContext ctx) => { q.Id = id; return SaveWithBackup(db, ctx, $"rascunho {q.Kind} #{q.Id}", no => { q.NoItemsOk = no; return drafts.Save(q); }); }).RequireAuthorization("write");
        open.MapPost("/drafts/{id:long}/discard", (long id, Drafts drafts, Database db) => DbSave.Run(db, () => { drafts.Discard(id); return new { ok = true }; })).RequireAuthorization("write");

        open.MapGet("/fiado", (Fiado fiado, string q, bool? all) => fiado.List(q, all == true));
        open.MapGet("/fiado/{personId:long}", (long personId, Fiado fiado) => fiado.Open(personId) is { } fw ? Results.Ok(fw) : Results.NotFound());

        open.MapPost("/fiado/receive", (FiadoReceiveReq q, Fiado fiado, Database db, HttpContext ctx) => DbSave.Run(db, () => fiado.Receive(q, ctx.User), 0)).RequireAuthorization("write");
        open.MapGet("/fiado/receipts/{id:long}", (long id, Fiado fiado) => fiado.Receipt(id) is { } r ? Results.Ok(r) : Results.NotFound());
        open.MapPost("/fiado/receipts/{id:long}/undo", (long id, Fiado fiado, Database db) => DbSave.Run(db, () => fiado.UndoReceipt(id), 0)).RequireAuthorization("write");

        // ===== comissão
        open.MapGet("/reports/commissions", (Reports reports, string from, string to) => reports.Commissions(from, to));
        open.MapGet("/sales/sellers", (Database db) => new Users(db).Sellers().Select(u => new { login = u.Login, name = u.Name }).ToList());

        // ===== inventários: contagem física × estoque
        open.MapGet("/inventories", (Inventory inventory) => inventory.List());
        open.MapGet("/inventories/{id:long}", (long id, Inventory inventory) => inventory.Get(id) is { } inv ? Results.Ok(inv) : Results.NotFound());
        // A Busy exception becomes its own JSON reply so the client can show that the inventory is
        // in use instead of a generic error.
        open.MapGet("/inventories/{id:long}/pending", (long id, Inventory inventory, string q, int? page) => { try { return inventory.GetPending(id, q, page ?? 0) is { } p ? Results.Ok(p) : Results.NotFound(); } catch (DbSave.Busy b) { return b.Json(); } });
        // A missing locked value counts as true; only an explicit false previews without locking.
        open.MapGet("/inventories/{id:long}/preview", (long id, Inventory inventory, bool? locked) => { try { return Results.Ok(inventory.Preview(id, locked != false)); } catch (DbSave.Busy b) { return b.Json(); } });
        open.MapPost("/inventories", (InventoryReq q, Inventory inventory, Database db, HttpContext ctx) => DbSave.Run(db, () => inventory.Start(q.Notes, ctx.User))).RequireAuthorization("write");
        // Count and Remove run without DbSave.Run, so they are not wrapped in its error handling.
        open.MapPost("/inventories/{id:long}/count", (long id, InvCountReq q, Inventory inventory) => inventory.Count(id, q.ProductId, q.Counted, q.OpType)).RequireAuthorization("write");
        open.MapPost("/inventories/{id:long}/remove", (long id, InvCountReq q, Inventory inventory) => inventory.Remove(id, q.ProductId)).RequireAuthorization("write");
        open.MapPost("/inventories/{id:long}/finish", (long id, FinishReq q, Inventory inventory, Database db, HttpContext ctx) => DbSave.Run(db, () => inventory.Finish(id, ctx.User, q.OpNf))).RequireAuthorization("write");
        open.MapPost("/inventories/{id:long}/cancel", (long id, Inventory inventory, Database db) => DbSave.Run(db, () => inventory.Cancel(id))).RequireAuthorization("write");

        // ===== relatórios: resumo de vendas e estoque
        open.MapGet("/reports/sales", (Reports reports, HttpContext ctx, string from, string to) => reports.Sales(from, to, Users.IsManag(ctx.User)));
        open.MapGet("/reports/stock", (Reports reports, HttpContext ctx, int? categoryId) => reports.Stock(Users.IsManag(ctx.User), categoryId));
        open.MapGet("/purchases/suggestions", (Reports reports, int? groupId, int? days) => reports.PurchaseSuggestions(groupId ?? 0, days ?? 30));
        open.MapPost("/purchases/suggestions/order", (SugOrderReq q, Purchases purchases, Reports reports, Database db, HttpContext ctx) => {
            // Window falls back to 30 days when absent or not positive, and the same value is
            // saved with the group settings below.
            var res = purchases.CreateFromSuggestions(q.ProductIds ?? new List<long>(), q.Window > 0 ? q.Window : 30);
            if (res is null) return Results.BadRequest(new { error = "Nenhum produto escolhido" });
            // Group settings are saved only after the orders were created; a null result returns
            // early and leaves the settings unchanged.
            reports.SaveGroupSettings(q.GroupIds?.ToList(), q.Window > 0 ? q.Window : 30, q.ProductIds?.ToList());
            return Results.Ok(new { ok = true, purchases = res });
        }).RequireAuthorization("write");

        open.MapGet("/purchases/{id:long}", (long id, Purchases purchases) => purchases.Get(id) is { } p ? Results.Ok(p) : Results.NotFound());
        open.MapGet("/purchases/{id:long}/history", (long id, Purchases purchases) => Results.Ok(purchases.GetHistory(id)));
        // Id is forced to 0 so this route always creates a new order whatever the body holds.
        open.MapPost("/purchases", (PurchaseReq q, Purchases purchases, Database db, HttpContext ctx) => SaveWithBackup(db, ctx, "novo pedido compra", no => { q.Id = 0; q.NoItemsOk = no; return purchases.Save(q, ctx.User.Identity!.Name!); })).RequireAuthorization("write");
        open.MapPost("/purchases/{id:long}", (long id, PurchaseReq q, Purchases purchases, Database db) => DbSave.Run(db, () => purchases.Update(id, q))).RequireAuthorization("write");
        open.MapPost("/purchases/{id:long}/receive", (long id, ReceiveReq q, Purchases purchases, Database db, HttpContext ctx) => DbSave.Run(db, () => { q.Id = id; return purchases.Receive(q, ctx.User); }, 0, ctx.User)).RequireAuthorization("write");
        open.MapPost("/purchases/{id:long}/cancel", (long id, Purchases purchases, Database db) => DbSave.Run(db, () => purchases.Cancel(id))).RequireAuthorization("write");

        // ===== comprovante de venda (não fiscal): empresa + etiqueta das vendas
        open.MapGet("/settings/receipt", (Database db) => new
        {
            company = db.Get("company_name", ""), document = db.Get("company_doc", ""), address = db.Get("company_address", ""), phone = db.Get("company_phone", ""),
            sellerLabel = db.Get("seller_label", ""), receiptCaption = db.Get("receipt_caption", "")
        });
        open.MapGet("/settings/labels", (Database db) => ReferenceLabels(db));
        open.MapGet("/settings/sales", (Sales sales) => new { partialReceipt = sales.AllowsPartialSaleReceipt() });

        // ===== produtos: busca por código/nome
        open.MapGet("/products/lookup", (string q, Products products) => products.Lookup(q?.Trim() ?? "") is { } m ? Results.Ok(m) : Results.NotFound());
        open.MapGet("/sales", (Sales sales, string y, string m, string d, string q, int? page) => { var t = sales.Totals(y ?? "", m ?? "", d, q); return new { rows = sales.List(y ?? "", m ?? "", d, q, page ?? 0), total = t.count, subtotal = t.total, pages = (int)((t.count + 199) / 200) }; });
        open.MapGet("/sales/{id:long}", (long id, Sales sales) => sales.Get(id) is { } s ? Results.Ok(s) : Results.NotFound());
        open.MapPost("/sales", (SaleReq q, Sales sales, Drafts drafts, Database db, HttpContext ctx) =>
            SaveWithBackup(db, ctx, q.Id > 0 ? $"venda nº {q.Id}" : "nova venda", no => { q.NoItemsOk = no; return sales.Save(q, ctx.User, ctx.User.Identity!.Name!); })).RequireAuthorization("write");
        open.MapPost("/sales/{id:long}/exchange", (long id, ExchangeReq q, Exchanges exchanges, Database db, HttpContext ctx) => DbSave.Run(db, () => exchanges.Run(id, q, ctx.User.Identity!.Name!), 0, ctx.User)).RequireAuthorization("write");
        open.MapGet("/sales/{id:long}/returns", (long id, Returns returns) => Results.Ok(returns.Lines(id)));
        open.MapPost("/sales/{id:long}/returns", (long id, ReturnReq q, Returns returns, Database db, HttpContext ctx) => DbSave.Run(db, () => returns.Run(id, q, ctx.User.Identity!.Name!), 0, ctx.User)).RequireAuthorization("write");
        open.MapPost("/sales/{id:long}/cancel", (long id, Sales sales, Database db, HttpContext ctx) => DbSave.Run(db, () => sales.Cancel(id, ctx.User.Identity!.Name!), 0, ctx.User)).RequireAuthorization("write");
        open.MapGet("/cards/machines", (Cards cards) => cards.ListMachines());
        // The machine must belong to an existing payment method; an id of 0 or a missing one
        // throws before the machine is created.
        open.MapPost("/cards/machines", (MachineReq q, Cards cards, PayMethods pms, Database db) => DbSave.Run(db, () => { if (!pms.Has(q.PayMethodId ?? 0)) throw new InvalidOperationException("Selecione a forma de pagamento a que a máquina pertence"); var id = cards.CreateMachine(q); return new { ok = true, id }; })).RequireAuthorization("admin");
        open.MapPost("/cards/machines/{id:long}", (long id, MachineReq q, Cards cards, Database db) => DbSave.Run(db, () => { q.Id = id; cards.UpdateMachine(q); return new { ok = true }; })).RequireAuthorization("admin");
        // Sums are taken from the returned rows, so gross and net always match the list shown; a
        // machineId of 0 is passed when none is given.
        open.MapGet("/cards/pending", (Cards cards, long? machineId) => { var rows = cards.Pending(machineId ?? 0); return new { rows, gross = rows.Sum(r => r.Amount), net = rows.Sum(r => r.Net) }; });
        open.MapGet("/cards/batches", (Cards cards) => cards.Batches());
        open.MapPost("/cards/settle", (SettleReq q, Cards cards, Database db, HttpContext ctx) => DbSave.Run(db, () => { q.WhoFin = ctx.User.Identity!.Name!; return cards.Settle(q); }, 0, ctx.User)).RequireAuthorization("write");
        open.MapPost("/cards/batches/{id:long}/undo", (long id, Cards cards, Database db) => DbSave.Run(db, () => cards.Undo(id))).RequireAuthorization("write");

        // DRE: receitas e despesas por mês
        open.MapGet("/finance/dre", (Dre dre, string ym) =>
        {
            var (first, last) = dre.Range(ym);
            return new { first, last, totals = (object)dre.Totals(first, last), rows = dre.Lines(first, last).Select(l => new { name = l.Name, revenue = l.Revenue, expense = l.Expense, result = l.Revenue - l.Expense }).ToList() };
        });
        // Missing year uses the current local year, and "current" is sent so the client can mark
        // it.
        open.MapGet("/finance/dre/year", (Dre dre, int? y) => (object)new { range = dre.YearRange(y ?? DateTime.Now.Year), current = DateTime.Now.Year });
        open.MapGet("/finance/transfers", (Cash cash) => cash.Transfers());
        open.MapPost("/finance/transfers", (TransferReq q, Cash cash, Database db, HttpContext ctx) => DbSave.Run(db, () => cash.Transfer(q, ctx.User.Identity!.Name!), 0, ctx.User)).RequireAuthorization("write");
        open.MapPost("/finance/transfers/{id:long}/undo", (long id, Cash cash, Database db) => DbSave.Run(db, () => cash.UndoTransfer(id))).RequireAuthorization("write");

        // ===== caixa: abertura/fechamento diário
        open.MapGet("/cash/day", (Cash cash, Finance finance, long? accountId, string day) =>
            Results.Ok(new { cash = cash.Day(accountId, day), transfers = finance.Transfers(day) }));
        open.MapGet("/cash/openings", (Cash cash, int? limit) => cash.Openings(limit ?? 0));

        open.MapPost("/cash/open", (CashOpenReq q, Cash cash, Database db, HttpContext ctx) => DbSave.Run(db, () => { q.Who = ctx.User.Identity!.Name!; return cash.Open(q); }, 0, ctx.User)).RequireAuthorization("write");
        open.MapPost("/cash/openings/{id:long}/undo", (long id, Cash cash, Database db) => DbSave.Run(db, () => cash.UndoOpening(id))).RequireAuthorization("write");
        open.MapGet("/cash/closings", (Cash cash, int? limit) => cash.Closings(limit ?? 0));
        open.MapPost("/cash/close", (CloseReq q, Cash cash, Database db, HttpContext ctx) => DbSave.Run(db, () => { q.Who = ctx.User.Identity!.Name!; return cash.Close(q); }, 0, ctx.User)).RequireAuthorization("write");
        open.MapPost("/cash/closings/{id:long}/reopen", (long id, Cash cash, Database db, HttpContext ctx) => DbSave.Run(db, () => cash.Reopen(id, ctx.User.Identity!.Name!), 0, ctx.User)).RequireAuthorization("admin");

        // Finanças: resumo + contas + categorias + listagem + ações (aqui só números).
        open.MapGet("/finance/overview", (Finance finance, string ym) => finance.Overview(ym));
        open.MapGet("/finance/accounts", (Finance finance, HttpContext ctx) => finance.Accounts(Users.IsManag(ctx.User)));
        open.MapPost("/finance/accounts", (AccountReq q, Finance finance, PayMethods pms, Database db) => DbSave.Run(db, () => new { ok = true, id = finance.CreateAccount(q) })).RequireAuthorization("admin");
        open.MapPost("/finance/accounts/{id:long}", (long id, AccountReq q, Finance finance, Database db) => DbSave.Run(db, () => { finance.UpdateAccount(id, q); return new { ok = true }; })).RequireAuthorization("admin");
        open.MapGet("/finance/categories", (Finance finance, string kind, bool? inactive) => finance.Categories(kind ?? "", inactive == true));
        open.MapPost("/finance/categories", (CategoryReq q, Finance finance, Database db) => DbSave.Run(db, () => new { ok = true, id = finance.CreateCategory(q) })).RequireAuthorization("admin");
        open.MapPost("/finance/categories/{id:long}", (long id, CategoryReq q, Finance finance, Database db) => DbSave.Run(db, () => { finance.UpdateCategory(id, q); return new { ok = true }; })).RequireAuthorization("admin");
        open.MapPost("/finance/categories/{id:long}/delete", (long id, Finance finance, Database db) => DbSave.Run(db, () => { finance.RemoveCategory(id); return new { ok = true }; })).RequireAuthorization("admin");
        open.MapPost("/finance/{id:long}/category", (long id, CatSetReq q, Finance finance, Database db) => DbSave.Run(db, () => { finance.SetCategory(id, q); return new { ok = true }; })).RequireAuthorization("write");
        open.MapGet("/finance/summary", (Finance finance, string ym) => Results.Ok(finance.Summary(ym)));
        open.MapGet("/finance", (Finance finance, string filter, string from, string to, string dateType, string q, int? page, long? ticketId) =>
        {
            // Unknown filters fall back to "open", unlike purchases where they become empty.
            string f = filter is "open" or "overdue" or "month" or "all" or "received" ? filter : "open";
            return Results.Ok(finance.List(f, from, to, dateType, q, page ?? 0, ticketId));
        });

        // Any type other than "chg" is labelled as a payment in the backup note; the type string
        // itself is passed on to Save unchanged.
        open.MapPost("/finance", (string type, FinReq q, Finance finance, Database db, HttpContext ctx) => SaveWithBackup(db, ctx, $"novo {(type == "chg" ? "recebível" : "pagamento")}", no => { q.Id = 0; q.NoItemsOk = no; return finance.Save(type, q, ctx.User.Identity!.Name!); })).RequireAuthorization("write");
        open.MapPost("/finance/{id:long}", (long id, FinReq q, Finance finance, Database db) => DbSave.Run(db, () => finance.Update(id, q))).RequireAuthorization("write");
        // A body with Part set registers an installment; otherwise the whole entry is paid.
        open.MapPost("/finance/{id:long}/pay", (long id, PayReq q, Finance finance, Database db) => DbSave.Run(db, () => q.Part != null ? finance.Installment(id, q) : finance.Pay(id, q))).RequireAuthorization("write");
        open.MapPost("/finance/{id:long}/unpay", (long id, Finance finance, Database db) => DbSave.Run(db, () => finance.Unpay(id))).RequireAuthorization("write");
        open.MapPost("/finance/{id:long}/cancel", (long id, Finance finance, Database db) => DbSave.Run(db, () => finance.Cancel(id))).RequireAuthorization("write");
        open.MapPost("/barcodes/next", (CountReq q, Products products) => new { codes = products.NextCodes(q.Count) }).RequireAuthorization("write");
        open.MapGet("/products", (Products products, string q, string order, string status, int? page, HttpContext ctx) => new { rows = products.List(q, order, status, Users.IsManag(ctx.User), page ?? 0, 200), total = products.Count(q, status), pages = (int)((products.Count(q, status) + 199) / 200) });
        // The resource name and file name come from fields elsewhere in this class; the
        // null-forgiving operator means a missing resource fails only when the route runs.
        open.MapGet("/products/import/template", () =>
            Results.Stream(Assembly.GetExecutingAssembly().GetManifestResourceStream(ImportTemplateResource)!, "application/octet-stream", ImportTemplateFile));
        open.MapPost("/products/import/parse", async (HttpRequest req, ProductImport import, string filename) =>
        {
            var mem = new MemoryStream();
            // The whole upload is held in memory before parsing, so file size is bounded only by
            // the server's request limits.
            await req.Body.CopyToAsync(mem);
            return import.Parse(mem.ToArray(), filename ?? "");
        }).RequireAuthorization("write");
        open.MapPost("/products/import/plan", (ImportReq q, ProductImport import) => import.Plan(q)).RequireAuthorization("write");
        open.MapPost("/products/import/run", (ImportReq q, ProductImport import, BackupService backup, Database db, HttpContext ctx) => import.Run(q, backup, db, ctx.User.Identity?.Name ?? "")).RequireAuthorization("write");
        open.MapGet("/products/{id:long}", (long id, Products products, HttpContext ctx) => products.Get(id) is { } prod ? Results.Ok(new { item = prod, masters = products.FiscalMasters() }) : Results.NotFound());

        open.MapPost("/products", (ProductReq q, Products products, Database db) => DbSave.Run(db, () => products.Save(null, q))).RequireAuthorization("write");
        open.MapPost("/products/{id:long}", (long id, ProductReq q, Products products, Database db) => DbSave.Run(db, () => products.Save(id, q))).RequireAuthorization("write");
        open.MapPost("/products/{id:long}/active", (long id, ActiveReq q, Products products, Database db) => DbSave.Run(db, () => { if (q.On) products.Activate(id); else products.Deactivate(id); return new { ok = true }; })).RequireAuthorization("write");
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
                var doc = System.Text.Json.JsonDocument.Parse(json);
                // ViaCEP answers a well-formed but unknown CEP with "erro": true instead of an
                // HTTP error, so this check is needed to return empty.
                if (doc.RootElement.TryGetProperty("erro", out var err) && err.ValueKind == System.Text.Json.JsonValueKind.True) return Results.Ok(new { });
                string Get(string name) => doc.RootElement.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
                return Results.Ok(new { address = Get("logradouro"), district = Get("bairro"), city = Get("localidade"), uf = Get("uf") });
            }
            catch { return Results.Ok(new { }); } // sem internet, o atendimento continua: só não preenche
        });

        // ===== configurações (só administrador)
        var admin = open.MapGroup("").RequireAuthorization("admin");
        admin.MapPost("/settings/receipt", (ReceiptSetReq q, Database db) =>
        {
            db.Set("company_name", q.Company ?? ""); db.Set("company_doc", q.Document ?? ""); db.Set("company_address", q.Address ?? ""); db.Set("company_phone", q.Phone ?? "");
            db.Set("seller_label", q.SellerLabel ?? ""); db.Set("receipt_caption", q.ReceiptCaption ?? "");
            return Results.Ok(new { ok = true });
        });
        admin.MapGet("/fiscal/nfce/config", (Nfce nfce) => nfce.Config());
        admin.MapPost("/fiscal/nfce/config", (NfceEnvReq q, Nfce nfce) => Results.Ok(nfce.SetConfig(q)));
        admin.MapPost("/fiscal/nfce/ping", (Nfce nfce) => nfce.Ping());
        // Read by every signed-in user and exposes only the enabled flag, environment and series,
        // while the full configuration stays behind the admin group.
        open.MapGet("/fiscal/nfce/env", (Nfce nfce) => { var c = nfce.Config(); return new { enabled = c.Enabled, environment = c.Environment, series = c.Series }; });
        open.MapGet("/fiscal/nfce/list", (string filter, int? limit, Nfce nfce) => nfce.List(filter, limit));
        // Only sales with Status 1 expose their fiscal receipt; any other status reads as not
        // found.
        open.MapGet("/sales/{id:long}/nfce", (long id, Sales sales, Nfce nfce) => sales.Get(id) is { } s && s.Status == 1 ? Results.Ok(nfce.Get(id)) : Results.NotFound());
        open.MapPost("/sales/{id:long}/nfce", (long id, Nfce nfce, HttpContext ctx) => nfce.Emit(id, ctx.User.Identity?.Name ?? "")).RequireAuthorization("write");
        open.MapPost("/fiscal/nfce/{id:long}/cancel", (long id, NfceCancelReq q, Nfce nfce) => nfce.Cancel(id, q.Reason ?? "")).RequireAuthorization("write");
        open.MapGet("/fiscal/nfce/{id:long}/print", (long id, Nfce nfce) => nfce.Get(id) is { } r && (r.Xml != "" || r.Nf > 0) ? Results.Ok(r) : Results.NotFound());
        admin.MapGet("/fiscal/config", (Fiscal fiscal) => fiscal.Get());
        admin.MapPost("/fiscal/config", (FiscalCfg q, Fiscal fiscal) => Results.Ok(fiscal.Set(q)));
        admin.MapGet("/fiscal/pending", (Fiscal fiscal) => new { pending = fiscal.FlaggedCount(), blockEmit = fiscal.BlockingEmit() });
        admin.MapPost("/fiscal/apply-defaults", (Fiscal fiscal) => Results.Ok(new { updated = fiscal.ApplyDefaultsToAll() }));
        admin.MapPost("/settings/labels", (LabelCfg q, Database db) => { SaveReferenceLabels(db, q); return Results.Ok(new { ok = true }); });
        // Stored as "1" or "0", the same encoding the other boolean settings use.
        admin.MapPost("/settings/sales", (SalesSetReq q, Database db) => { db.Set(LC.PartialSaleKey, q.PartialReceipt ? "1" : "0"); return Results.Ok(new { ok = true }); });

        open.MapGet("/pay-methods", (PayMethods pms, bool? all) => pms.List(all == true));
        admin.MapPost("/pay-methods", (PayMethodReq q, PayMethods pms, Database db) => DbSave.Run(db, () => new { ok = true, id = pms.Create(q) }));
        admin.MapPost("/pay-methods/{id:long}", (long id, PayMethodReq q, PayMethods pms, Database db) => DbSave.Run(db, () => { q.Id = id; pms.Update(q); return new { ok = true }; }));
        admin.MapPost("/pay-methods/{id:long}/delete", (long id, PayMethods pms, Database db) => DbSave.Run(db, () => { pms.Remove(id); return new { ok = true }; }));
        admin.MapPost("/pay-methods/{id:long}/move", (long id, MoveReq q, PayMethods pms) => Results.Ok(new { ok = pms.Move(id, q.Dir) }));

        admin.MapGet("/profiles", (Users users) => new
        {
            rights = Users.RightNames.Select(r => new { key = r.Key, name = r.Value }),
            presets = Users.Presets.Select(pr => new { key = pr.Key, name = pr.Name, rights = pr.Rights }),
            profiles = users.Profiles()
        });
        admin.MapPost("/profiles", (AccessProfileReq q, Users users, Database db) => Upsert(q, users, db));
        admin.MapPost("/profiles/{id:long}", (long id, AccessProfileReq q, Users users, Database db) => { q.Id = id; return Upsert(q, users, db); });
        admin.MapPost("/profiles/{id:long}/delete", (long id, Users users, Database db) => DbSave.Run(db, () => { users.RemoveProfile(id); return new { ok = true }; }));
        admin.MapGet("/users", (Users users) => users.List());
        admin.MapPost("/users", (UserReq q, Users users, Database db) => DbSave.Run(db, () => new { ok = true, id = users.Create(q) }));
        // An administrator editing their own account cannot change their own profile, so they
        // cannot demote themselves out of admin by mistake.
        admin.MapPost("/users/{id:long}", (long id, UserReq q, HttpContext ctx, Users users, Database db) => DbSave.Run(db, () => { if (id == users.Id(Users.UserName(ctx.User))) q.Profile = null; users.Update(id, q); return new { ok = true }; }));
        admin.MapPost("/users/{id:long}/password", (long id, PasswordReq q, Users users, Database db) => DbSave.Run(db, () => { users.SetPassword2(id, q.New ?? ""); return new { ok = true }; }));
        admin.MapPost("/me/recovery", (HttpContext ctx, PasswordReq q, Users users, Database db) => DbSave.Run(db, () => { users.SetPassword2(users.Id(Users.UserName(ctx.User)), q.New ?? ""); return new { ok = true }; }));
        // Reports the port and LAN values read at startup, not what is saved now, so after a
        // change these stay stale until the restart.
        admin.MapGet("/settings", (Database db) => new { port, lan, lanUrl = lan ? Startup.LanUrl(port) : "" });
        admin.MapPost("/settings", (SettingsReq q, Database db) =>
        {
            // Ports outside 1024–65535 are ignored rather than rejected, leaving the stored port
            // as it was.
            int? np = q.Port is >= 1024 and <= 65535 ? q.Port : null;
            // A restart is scheduled only when the port or the LAN flag actually differ from what
            // is stored, because the binding is fixed once the host is built.
            bool restart = (np != null && np.ToString() != db.Get("port", "5080")) || (q.Lan != null && (q.Lan == true) != (db.Get("lan") == "1"));
            if (np is { } pv) db.Set("port", pv.ToString());
            if (q.Lan != null) db.Set("lan", q.Lan == true ? "1" : "0");
            if (restart) Startup.ScheduleRestart();
            return Results.Ok(new { ok = true, restart });
        });
        admin.MapPost("/restart", () => { Startup.ScheduleRestart(); return Results.Ok(new { ok = true }); });
        // Opens the firewall for the port the server is bound to now, not a newly saved one.
        admin.MapPost("/firewall", (Database db) => Results.Ok(new { ok = Startup.OpenFirewall(port), port }));
        admin.MapPost("/license/register", async (RegisterReq q, OnlineLicense lic, LicenseService lics) => { var result = await lic.Register(q); return Results.Ok(new { result, license = lics.Info() }); });
        admin.MapGet("/diagnostic", (LicenseService lics) =>
            Task.FromResult(Results.Ok(new
            {
                port,
                lan,
                license = lics.Info(),
                dataDir = AppPaths.DataDir,
                os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                machine = Environment.MachineName
            })));
        admin.MapPost("/license/check", async (OnlineLicense lic, LicenseService lics) => { await lic.CheckNow(); return lics.Info(); });
        admin.MapPost("/license/request-extension", async (OnlineLicense lic) => Results.Ok(await lic.RequestExtension()));
        admin.MapPost("/license", (LicenseReq q, LicenseService lics, Database db) =>
        {
            var err = lics.Apply(q.Key);
            return err is null ? Results.Ok(new { ok = true, license = lics.Info() }) : Results.BadRequest(new { error = err });
        });
        admin.MapGet("/update", (UpdateService up) => up.State);
        admin.MapGet("/update/disk", (UpdateService up) => up.DiskUsage());
        admin.MapPost("/update/clean", (UpdateService up) => { var (files, bytes) = up.Clean(); return new { files, bytes }; });
        admin.MapPost("/update/check", (UpdateService up) => up.CheckAsync());
        admin.MapPost("/update/apply", (UpdateService up) => { up.Apply(); return Results.Ok(new { ok = true }); });
        open.MapGet("/dashboard", (Database db, LicenseService lics, UpdateService up, BackupService backup, Finance finance, HttpContext ctx) => new
        {
            version = up.CurrentVersion,
            license = lics.Info(),
            lan,
            port,
            alerts = finance.Alerts(ctx.User),
            company = new { name = db.Get("company_name", ""), document = db.Get("company_doc", "") },
            overdue = finance.OverdueCount(),
            backup = new { ok = backup.LastOk, last = backup.LastAt, destination = backup.Destination, error = backup.LastError },
            today = new { sales = (object)finance.TodaySales(), received = (object)finance.TodayReceived(), paid = (object)finance.TodayPaid() },
            dbSize = db.SizeBytes()
        });
        open.MapGet("/dashboard/today", (Database db, Finance finance, HttpContext ctx) =>
            new { sales = (object)finance.TodaySales(), received = (object)finance.TodayReceived(), paid = (object)finance.TodayPaid() });

        // ===== comissão: percentuais por usuária e por produto
        admin.MapGet("/commissions/rates", (Database db) => new
        {
            users = new Reports(db).CommissionUserRates().Select(r => new { login = r.Login, name = r.Name, rate = r.Rate }).ToList(),
            products = new Reports(db).CommissionProductRates().Select(r => new { id = r.ProductId, code = r.Code, name = r.Name, rate = r.Rate }).ToList()
        });
        admin.MapPost("/commissions/user", (RateReq q, Database db) => { new Reports(db).SetUserRate(q.Login, q.Rate); return Results.Ok(new { ok = true }); });
        admin.MapPost("/commissions/product", (RateReq q, Database db) => { new Reports(db).SetProductRate(q.ProductId, q.Rate); return Results.Ok(new { ok = true }); });
        admin.MapGet("/log", (Database db) => db.LastLog(500).Select(l => new { at = l.At, who = l.Who, text = l.Text }));

        // ===== backup
        admin.MapPost("/backup", (BackupService backup) => { var r = backup.Run(); return new { file = r.File, ok = r.Ok, copied = r.Copied, error = r.Error }; });
        admin.MapGet("/backup/list", (BackupService backup) => new { dir = backup.LocalDir, local = backup.ListLocal(), remote = backup.ListDestination(), destination = backup.Destination });
        admin.MapPost("/backup/restore", (RestoreReq q, BackupService backup, HttpContext ctx) => backup.Restore(q.File, ctx.User.Identity?.Name ?? ""));
        admin.MapPost("/backup/restore-upload", async (HttpContext ctx, BackupService backup) =>
        {
            using var mem = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(mem);
            return backup.RestoreUpload(mem.ToArray(), ctx.User.Identity?.Name ?? "");
        });
        admin.MapPost("/backup/destination", (DestReq q, BackupService backup, Database db) => backup.SetDestination(q.Path));
        admin.MapPost("/backup/pick", (HttpContext ctx, BackupService backup) => backup.PickDestination());
        admin.MapPost("/backup/open", (OpenReq q, HttpContext ctx, BackupService backup) => backup.OpenFolder(q.Path));

        // Written once the pipeline is set up so the log records version, port and network mode
        // for this run.
        db.Log("sistema", $"Iniciado (v{app.Services.GetRequiredService<UpdateService>().CurrentVersion}, porta {port}, rede {(lan ? "ligada" : "desligada")}).");
        if (OperatingSystem.IsWindows())
        {
            // With --background the window starts hidden; closing the UI host stops the web
            // application and so ends the process.
            UiHost.Start(port, !background, () => app.Lifetime.StopApplication());
            // Each Set from a later launch wakes this loop once to bring the window forward; as a
            // background thread it does not keep the process alive.
            new Thread(() => { while (showSignal!.WaitOne()) UiHost.Show(); }) { IsBackground = true }.Start();
        }
        await app.RunAsync();
    }
}
