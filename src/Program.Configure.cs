/*
 * Sets up the web host: it registers logging, JSON output, cookie sign-in and authorization
 * policies, then builds the request pipeline and maps the JSON API endpoints. ConfigureServices
 * works on the builder before the app is built, and ConfigureApp works on the built app
 * afterwards. A request passes static files, authentication, authorization and the cookie policy.
 * For /api/ paths it then passes a license gate and a per-area permission gate before reaching an
 * endpoint. Most endpoints validate input, delegate to an injected service and record changes
 * through Database.Log.
 */
global using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using IxteNo.Services;

internal partial class Program {
/// <summary>
/// Services must be registered here, on the builder, because nothing can be added once the app has
/// been built.
/// </summary>
static void ConfigureServices(WebApplicationBuilder builder)
{
// Só avisos/erros vão pro arquivo do diagnóstico (Information detalharia cada requisição).
builder.Logging.AddProvider(new AppLogger(AppPaths.Logs, Microsoft.Extensions.Logging.LogLevel.Warning));

// Resposta das APIs é SEMPRE JSON em UTF-8 sem escapes \uXXXX (reduz o envelope de texto).
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

// The cookie scheme is the default. Sign-in, sign-out and RequireAuthorization calls that name no
// scheme all use it.
builder.Services
    .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o =>
    {
        o.Cookie.Name = "ixteno";
        o.ExpireTimeSpan = TimeSpan.FromHours(12);
        // The cookie handler normally answers with a 302 redirect to a login page. A bare 401 or
        // 403 lets the page's API calls see the real status instead of following the redirect to
        // HTML.
        o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = 401; return Task.CompletedTask; };
        o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = 403; return Task.CompletedTask; };
        // This runs on every request that carries the cookie and reloads the account. A
        // deactivated or deleted user loses access on the next request, and ReplacePrincipal
        // rebuilds the claims from current data. A missing or non-numeric NameIdentifier becomes
        // id 0, which is looked up like any other id.
        o.Events.OnValidatePrincipal = async c =>
        {
            var users = c.HttpContext.RequestServices.GetRequiredService<Users>();
            long id = long.TryParse(c.Principal?.FindFirstValue(ClaimTypes.NameIdentifier), out var x) ? x : 0;
            var u = users.Get(id);
            if (u is null || !u.Active)
            {
                c.RejectPrincipal();
                // Signing out here also tells the browser to drop the rejected cookie, so it stops
                // sending it.
                await c.HttpContext.SignOutAsync();
                return;
            }
            c.ReplacePrincipal(users.Principal(u));
        };
    });
builder.Services.AddAuthorization(o =>
{
    o.AddPolicy(Roles.Admin, p => p.RequireRole(Roles.Admin));
    // The "write" policy passes when the user has any one of these three roles.
    o.AddPolicy("write", p => p.RequireAssertion(c => c.User.IsInRole(Roles.Admin) || c.User.IsInRole("operador") || c.User.IsInRole("perfil")));
});
}

static void ConfigureApp(WebApplication app)
{
// Strict keeps the cookie off requests started by other sites. SameAsRequest marks it Secure only
// when the request itself came over HTTPS.
var cookiePolicy = new CookiePolicyOptions { MinimumSameSitePolicy = SameSiteMode.Strict, Secure = CookieSecurePolicy.SameAsRequest };
var files = app.Environment.WebRootFileProvider;
// Static files are served before authentication runs, so they load without a session. The no-cache
// and no-store headers make the browser fetch them again every time.
app.UseStaticFiles(new StaticFileOptions
{
    OnPrepareResponse = c =>
    {
        c.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
        c.Context.Response.Headers.Pragma = "no-cache";
    }
});
// Authentication must come before the two custom middlewares below, because the permission gate
// reads ctx.User and needs the principal already built from the cookie.
app.UseAuthentication();
app.UseAuthorization();
app.UseCookiePolicy(cookiePolicy); // SameSite vale para o cookie de sessão e, assim, para o antiforgery

// Trava de licença: /api/* responde 402 fora do período liberado, até confirmar/reativar.
app.Use(async (ctx, next) =>
{
    // Paths outside /api/, and API paths that OpenApi accepts, skip the license check entirely.
    var p = ctx.Request.Path.Value ?? "";
    if (p.StartsWith("/api/") && !OpenApi(p))
    {
        // The license is checked on every guarded API call. The blocked response returns the
        // message and state, so the front end can show why it was stopped.
        var L = ctx.RequestServices.GetRequiredService<LicenseService>().Check();
        if (L.Blocked)
        {
            ctx.Response.StatusCode = 402;
            await ctx.Response.WriteAsJsonAsync(new { error = L.Message ?? "Licença não confirmada.", blocked = true, state = L.State });
            return;
        }
    }
    await next();
});
// Autorização no backend: quem não é administrador só consulta ou altera as áreas liberadas para o seu perfil.
app.Use(async (ctx, next) =>
{
    var p = ctx.Request.Path.Value ?? "";
    // Only signed-in non-administrators are filtered here. Anonymous requests pass on, and an
    // endpoint with RequireAuthorization answers them with 401 through the cookie events above.
    if (p.StartsWith("/api/") && ctx.User.Identity?.IsAuthenticated == true && !ctx.User.IsInRole(Roles.Admin))
    {
        var area = ApiSector(p);
        // A null area means ApiSector tied the path to no area, so the request is not restricted
        // here.
        if (area is not null)
        {
            // GET and HEAD count as reads. Every other method counts as a change.
            bool read = HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method);
            // Level 1 allows reading and level 2 allows changes. For example, a user with level 1
            // on the area who sends a POST gets 1 >= 2, which is false, so the request is refused.
            bool lvl = Users.Level(ctx.User, area) >= (read ? 1 : 2); // consulta ou alteração
            // Leitura também aceita o acesso a uma das áreas de apoio. Alterar exige o acesso da própria área.
            bool shallow = read && ApiAlt(p).Any(a => Users.Level(ctx.User, a) >= 1);
            // A GET from a user with level 0 on the area but level 1 on one of the ApiAlt areas
            // passes through shallow. A change request can never pass that way.
            if (!lvl && !shallow)
            {
                ctx.Response.StatusCode = 403;
                // The message depends only on the method: reads get "no access" and changes get
                // "consult only".
                await ctx.Response.WriteAsJsonAsync(new { error = read ? "Seu perfil não tem acesso a esta área. Peça ao administrador." : "Seu perfil só pode consultar esta área, não alterar. Peça ao administrador." });
                return;
            }
        }
    }
    await next();
});
app.UseDefaultFiles();
// Any request that matches no endpoint or file gets login.html from the web root, so unknown
// routes land on the login page.
app.MapFallbackToFile("login.html", new StaticFileOptions { FileProvider = files });

// Versão instalada do aplicativo.
app.MapGet("/api/app/version", (UpdateService upd) => { Diagnostics.PageSeenAt = DateTime.UtcNow; return new { version = upd.CurrentVersion }; });
// This endpoint is open without a session. needsSetup is true while no user exists, which is how
// the front end knows to offer the setup form.
app.MapGet("/api/status", (HttpContext http, Users users, LicenseService lic, UpdateService upd) =>
{
    bool li = http.User.Identity?.IsAuthenticated == true;
    // This parses the NameIdentifier claim of a signed-in user directly, so it assumes that claim
    // is present and numeric.
    var me = li ? users.Get(long.Parse(http.User.FindFirstValue(ClaimTypes.NameIdentifier)!)) : null;
    return new { logged = li, needsSetup = !users.Any(), version = upd.CurrentVersion, machine = LicenseService.MachineId(), license = lic.Check(), user = me is null ? null : UserObj(me, users) };
});

// Setup works only while there are no users at all. Checks run in order: existing users, username,
// password, then name. The first failure is the one returned.
app.MapPost("/api/setup", (SetupReq r, Users users, Database d) =>
{
    if (users.Any()) return Results.BadRequest(new { error = "O administrador já foi criado." });
    if (UserCheck(r.Username) is { } e1) return Results.BadRequest(new { error = e1 });
    if (PassCheck(r.Password) is { } e2) return Results.BadRequest(new { error = e2 });
    if (string.IsNullOrWhiteSpace(r.Name)) return Results.BadRequest(new { error = "Informe o nome." });
    users.Create(r.Username, r.Name, Roles.Admin, r.Password, false);
    // The same code is stored by SetRecoveryCode and returned to the caller. /api/recover later
    // checks codes against the "recovery_hash" setting.
    string code = Passwords.NewRecoveryCode(); // mostrado uma única vez
    SetRecoveryCode(d, code);
    d.Log("usuário", $"Administrador \"{r.Username}\" criado.");
    return Results.Ok(new { recoveryCode = code });
});

app.MapPost("/api/login", async (LoginReq r, HttpContext http, Users users, Database d, BackupService backups) =>
{
    // The lockout, failure counting and lookup all use the trimmed username. Padded and unpadded
    // spellings therefore share one counter.
    string user = r.Username?.Trim() ?? "";
    if (Users.LockedFor(user) is { } wait)
        return Results.Json(new { error = $"Muitas tentativas. Tente de novo em {Math.Ceiling(wait.TotalMinutes)} minuto(s)." }, statusCode: 429);
    var u = user.Length > 0 ? users.ByName(user) : null;
    // An unknown user, an inactive user and a wrong password all get the same 401 text, so the
    // response does not reveal which one it was.
    if (u is null || !u.Active || !Passwords.Check(r.Password ?? "", users.HashOf(u.Id)))
    {
        Users.Failed(user);
        d.Log("login", $"Acesso negado para \"{user}\" ({http.Connection.RemoteIpAddress})");
        await Task.Delay(700); // freia tentativas em série
        return Results.Json(new { error = "Usuário ou senha incorretos." }, statusCode: 401);
    }
    // A successful login records success for this name through Users.Succeeded.
    Users.Succeeded(user);
    users.Touch(u.Id);
    await http.SignInAsync(users.Principal(u));
    // The backup runs without being awaited. The response does not wait for it, and a failure
    // inside it does not reach this request.
    _ = Task.Run(backups.AutoIfDue); // backup automático 1×/dia ao abrir (nunca derruba o login)
    return Results.Ok(UserObj(u, users));
});

app.MapPost("/api/logout", async (HttpContext http) => { await http.SignOutAsync(); return Results.Ok(); });

// Redefine a senha do administrador pelo código de recuperação e gera um código novo.
app.MapPost("/api/recover", (RecoverReq r, Users users, Database d) =>
{
    string user = r.Username?.Trim() ?? "";
    // The "rec:" prefix gives recovery attempts their own counter, separate from login attempts
    // for the same username.
    if (Users.LockedFor("rec:" + user) is { } wait)
        return Results.Json(new { error = $"Muitas tentativas. Tente de novo em {Math.Ceiling(wait.TotalMinutes)} minuto(s)." }, statusCode: 429);
    // Password strength is checked before the account and code. A weak password is rejected with
    // 400 and no failure is counted.
    var bad = PassCheck(r.Password);
    if (bad is not null) return Results.BadRequest(new { error = bad });
    var account = users.ByName(user);
    // Only an active administrator can recover a password, and the code is normalized before it is
    // compared.
    if (account is null || account.Role != Roles.Admin || !account.Active || Passwords.Check(Passwords.NormalizeCode(r.Code ?? ""), d.Get("recovery_hash")) is false)
    { Users.Failed("rec:" + user); return Results.Json(new { error = "Usuário ou código de recuperação incorretos." }, statusCode: 401); }
    Users.Succeeded("rec:" + user);
    users.SetPassword(account.Id, r.Password!, false);
    // A fresh code is stored right after the reset, replacing the stored hash, so the code just
    // used stops matching.
    string code = Passwords.NewRecoveryCode();
    SetRecoveryCode(d, code);
    d.Log("usuário", $"Senha de \"{account.Username}\" redefinida pelo código de recuperação.");
    return Results.Ok(new { recoveryCode = code });
});

// Suporte integrado: a ponte repassa as chamadas ao serviço de suporte.
app.MapGet("/api/support/poll", async (SupportService sp, long? msg, long? sig) =>
{
    // Missing msg or sig query values are passed as 0.
    var res = await sp.PollAsync(msg ?? 0, sig ?? 0);
    return Wrap(res);
}).RequireAuthorization();
app.MapPost("/api/support/open", async (SupportOpenReq r, SupportService sp) =>
{
    // The subject must have at least 3 characters after trimming. For example, " ok " becomes "ok"
    // and gets a 400.
    if (string.IsNullOrWhiteSpace(r.Subject) || r.Subject.Trim().Length < 3)
        return Results.Json(new { error = "Descreva em poucas palavras o que você precisa." }, statusCode: 400);
    return Wrap(await sp.OpenAsync(r.Subject));
}).RequireAuthorization();
app.MapPost("/api/support/message", async (SupportMsgReq r, SupportService sp) =>
{
    var res = await sp.ForwardAsync("message", new { body = r.Body });
    return Wrap(res);
}).RequireAuthorization();
app.MapPost("/api/support/signal", async (SupportSignalReq r, SupportService sp) =>
{
    var res = await sp.ForwardAsync("signal", new { type = r.Type, payload = r.Payload });
    return Wrap(res);
}).RequireAuthorization();
app.MapPost("/api/support/share", async (SupportShareReq r, SupportService sp) =>
{
    var res = await sp.ForwardAsync("share", new { action = r.Action });
    return Wrap(res);
}).RequireAuthorization();
app.MapPost("/api/support/close", async (SupportService sp) =>
{
    var res = await sp.ForwardAsync("close", new { });
    return Wrap(res);
}).RequireAuthorization();
app.MapPost("/api/support/forget", (SupportService sp) => { sp.Forget(); return Results.Ok(); }).RequireAuthorization();

app.MapPost("/api/me/profile", (HttpContext h, ProfileReq r, Users users) =>
{
    if (string.IsNullOrWhiteSpace(r.Name)) return Results.BadRequest(new { error = "Informe o nome." });
    users.SetName(UserId(h), r.Name);
    return Results.Ok();
}).RequireAuthorization();

app.MapPost("/api/me/password", (HttpContext h, PasswordReq r, Users users, Database d) =>
{
    long id = UserId(h);
    // The current password is verified before the new one is checked. A wrong current password is
    // therefore reported first, even when the new one is also invalid.
    if (!Passwords.Check(r.Current ?? "", users.HashOf(id))) return Results.BadRequest(new { error = "A senha atual está incorreta." });
    if (PassCheck(r.Password) is { } bad) return Results.BadRequest(new { error = bad });
    users.SetPassword(id, r.Password!, false);
    d.Log("usuário", "Senha alterada pelo próprio usuário.");
    return Results.Ok();
}).RequireAuthorization();

app.MapPost("/api/me/force-password", (HttpContext h, PasswordReq r, Users users) =>
{
    long id = UserId(h);
    var u = users.Get(id);
    // No current password is asked for here. The endpoint only works while the account's
    // MustChange flag is set.
    if (u is null || !u.MustChange) return Results.BadRequest(new { error = "Não há troca de senha pendente." });
    if (PassCheck(r.Password) is { } bad) return Results.BadRequest(new { error = bad });
    users.SetPassword(id, r.Password!, false);
    return Results.Ok();
}).RequireAuthorization();

// ---------------- Pessoas (clientes / fornecedores)

app.MapGet("/api/people", (People people, string? q, string? role, string? status, int? page) =>
{
    // Missing page becomes 1, and pages are fixed at 25 rows. pageSize is echoed so the client can
    // work out the page count from total.
    var (rows, total) = people.Search(q, role, status, page ?? 1, 25);
    return new { rows, total, pageSize = 25 };
}).RequireAuthorization();
app.MapGet("/api/people/{id:long}", (long id, People people) => people.Get(id) is { } p ? Results.Ok(p) : Results.NotFound()).RequireAuthorization();
app.MapPost("/api/people", (PersonReq r, People people, Database d) =>
{
    // Validate gets null as the id for a new person, while the update below passes the existing
    // id. It fills p only for use when no error comes back.
    var err = people.Validate(r, null, out var p);
    if (err is not null) return Results.BadRequest(new { error = err });
    long id = people.Create(p);
    d.Log("cadastro", $"Pessoa \"{p.Name}\" cadastrada.");
    return Results.Ok(new { id });
}).RequireAuthorization();
app.MapPut("/api/people/{id:long}", (long id, PersonReq r, People people, Database d) =>
{
    // The existence check runs before validation, so an unknown id gets 404 rather than a
    // validation error.
    if (people.Get(id) is null) return Results.NotFound();
    var err = people.Validate(r, id, out var p);
    if (err is not null) return Results.BadRequest(new { error = err });
    people.Update(id, p);
    d.Log("cadastro", $"Pessoa \"{p.Name}\" alterada.");
    return Results.Ok();
}).RequireAuthorization();
app.MapPost("/api/people/{id:long}/active", (long id, ActiveReq r, People people, Database d) =>
{
    // The person is read before the change so the log can name them.
    if (people.Get(id) is not { } p) return Results.NotFound();
    people.SetActive(id, r.Active);
    d.Log("cadastro", $"Pessoa \"{p.Name}\" {(r.Active ? "reativada" : "inativada")}.");
    return Results.Ok();
}).RequireAuthorization();

// ---------------- Produtos / grupos

app.MapGet("/api/groups", (Products pr) => pr.Groups().Select(g => new { id = g.Id, name = g.Name })).RequireAuthorization();
app.MapPost("/api/groups", (GroupReq r, Products pr) => { var (id, err) = pr.AddGroup(r.Name); return err is null ? Results.Ok(new { id }) : Results.BadRequest(new { error = err }); }).RequireAuthorization();

// ---------------- Estoque

app.MapGet("/api/stock", (Stock st, string? q, string? kind, int? page) =>
{
    // Stock pages hold 30 rows, unlike the 25 used by people and purchases.
    var (rows, total) = st.Search(q, kind, page ?? 1, 30);
    return new { rows, total, pageSize = 30 };
}).RequireAuthorization();
app.MapPost("/api/stock/movement", (MovementReq r, Stock st, Products pr, Database d, HttpContext h) =>
{
    // The movement is attributed to the signed-in user's name, which may be null.
    string? err = st.Manual(r, h.User.Identity?.Name, pr);
    if (err is not null) return Results.BadRequest(new { error = err });
    d.Log("estoque", $"Movimentação manual ({r.Kind}) do produto {r.ProductId}.");
    return Results.Ok();
}).RequireAuthorization();

// ---------------- Compras

app.MapGet("/api/purchases", (Purchases pu, string? q, string? status, int? page) =>
{
    var (rows, total) = pu.Search(q, status, page ?? 1, 25);
    return new { rows, total, pageSize = 25 };
}).RequireAuthorization();

// ---------------- Rascunhos: orçamentos e vendas na espera

app.MapGet("/api/drafts", (Drafts dr, string? kind, bool? all) => dr.List(kind == Drafts.Orcamento ? Drafts.Orcamento : Drafts.Espera, all ?? false)).RequireAuthorization();
app.MapGet("/api/drafts/{id:long}", (long id, Drafts dr) => dr.Get(id) is { } d ? Results.Ok(d) : Results.NotFound()).RequireAuthorization();
// Both kinds of draft are created, but only quotes (Orcamento) are written to the log.
app.MapPost("/api/drafts", (DraftReq r, Drafts dr, Database d, HttpContext h) =>
{
    string? err = dr.Validate(r);
    if (err is not null) return Results.BadRequest(new { error = err });
    long id = dr.Create(r, h.User.Identity?.Name);
    if (r.Kind == Drafts.Orcamento) d.Log("vendas", $"Orçamento nº {id} criado.");
    return Results.Ok(new { id });
}).RequireAuthorization();
app.MapPut("/api/drafts/{id:long}", (long id, DraftReq r, Drafts dr, Database d, HttpContext h) =>
{
    var cur = dr.Get(id);
    if (cur is null) return Results.NotFound();
    // Only drafts still marked "aberto" can be edited or discarded. Used or cancelled drafts get
    // 400.
    if (cur.Status != "aberto") return Results.BadRequest(new { error = "Este rascunho já foi usado ou cancelado." });
    // The kind sent by the client is replaced with the stored kind before validation, so
    // validation and Update both see the original kind.
    r = r with { Kind = cur.Kind }; // o tipo não passa de espera pra orçamento nem de volta num salvar: nasce e fica
    string? err = dr.Validate(r);
    if (err is not null) return Results.BadRequest(new { error = err });
    dr.Update(id, r, h.User.Identity?.Name);
    return Results.Ok(new { id });
}).RequireAuthorization();
app.MapPost("/api/drafts/{id:long}/discard", (long id, Drafts dr, Database d) =>
{
    if (dr.Get(id) is not { } o) return Results.NotFound();
    if (o.Status != "aberto") return Results.BadRequest(new { error = "Este rascunho já foi usado ou cancelado." });
    dr.Discard(o);
    if (o.Kind == Drafts.Orcamento) d.Log("vendas", $"Orçamento nº {id} cancelado.");
    return Results.Ok();
}).RequireAuthorization();

// ---------------- Fiado: conta-corrente e recebimentos

app.MapGet("/api/fiado", (Fiado fd, string? q, bool? overdue) => fd.Customers(q, overdue ?? false)).RequireAuthorization();
app.MapGet("/api/fiado/statement/{personId:long}", (long personId, Fiado fd) => fd.Statement(personId) is { } s ? Results.Ok(s) : Results.NotFound()).RequireAuthorization();
app.MapPost("/api/fiado/receive", (FiadoReceiveReq r, Fiado fd, Database d, HttpContext h) =>
{
    // Receive returns an error text or null, and gives the new receipt id through id.
    string? err = fd.Receive(r, h.User.Identity?.Name, out long id);
    if (err is not null) return Results.BadRequest(new { error = err });
    // The amount is formatted with two decimals. For example, 12.5 becomes "12.50", using the
    // current culture's decimal separator.
    d.Log("vendas", $"Recebimento de fiado nº {id}: {r.Amount:0.00} (cliente {r.PersonId}).");
    return Results.Ok(new { id });
}).RequireAuthorization();
app.MapGet("/api/fiado/receipts/{id:long}", (long id, Fiado fd) => fd.Receipt(id) is { } r ? Results.Ok(r) : Results.NotFound()).RequireAuthorization();
app.MapDelete("/api/fiado/receipts/{id:long}", (long id, Fiado fd, Database d) =>
{
    // Undo reports refusal as text. The log line is written only when it returns null.
    string? err = fd.Undo(id);
    if (err is not null) return Results.BadRequest(new { error = err });
    d.Log("vendas", $"Recebimento de fiado nº {id} desfeito.");
    return Results.Ok();
}).RequireAuthorization();

// ---------------- Comissões

app.MapGet("/api/reports/commissions", (Reports rp, string? from, string? to) => rp.Commissions(from, to)).RequireAuthorization();
// Lists every active user, ordered by name, as candidate sellers.
app.MapGet("/api/commissions/sellers", (Database d) => d.Query("SELECT username,name FROM users WHERE active=1 ORDER BY name", r => new { username = r.GetString(0), name = r.GetString(1) })).RequireAuthorization();

// ---------------- Inventário

app.MapGet("/api/inventory", (Inventory iv) => iv.List()).RequireAuthorization();
// Returns the session and its items together, and 404 when the session does not exist.
app.MapGet("/api/inventory/{id:long}", (long id, Inventory iv) => iv.Get(id) is { } s ? Results.Ok(new { session = s, items = iv.Items(id) }) : Results.NotFound()).RequireAuthorization();
app.MapGet("/api/inventory/{id:long}/pending", (long id, Inventory iv, string? q, int? limit) =>
{
    if (iv.Get(id) is not { } s) return Results.NotFound();
    // The limit defaults to 100 and is clamped to between 1 and 5000. For example, 0 becomes 1 and
    // 10000 becomes 5000.
    var (rows, total) = iv.Pending(s, q, Math.Clamp(limit ?? 100, 1, 5000));
    return Results.Ok(new { rows, total });
}).RequireAuthorization();
// The cast to IResult gives both branches of the conditional one common type. Without it, Ok<T>
// and NotFound would not combine.
app.MapGet("/api/inventory/{id:long}/preview", (long id, Inventory iv, bool? zero) =>
    iv.Get(id) is { } s ? Results.Ok(iv.Preview(s, zero ?? false)) : (IResult)Results.NotFound()).RequireAuthorization();
app.MapPost("/api/inventory", (InventoryReq r, Inventory iv, Database d, HttpContext h) =>
{
    // Create gives the new session id through id, and it is logged only when no error is returned.
    string? err = iv.Create(r, h.User.Identity?.Name, out long id);
    if (err is not null) return Results.BadRequest(new { error = err });
    d.Log("estoque", $"Contagem de estoque nº {id} iniciada.");
    return Results.Ok(new { id });
}).RequireAuthorization();

// ---------------- Fiscal

app.MapGet("/api/fiscal/summary", (Fiscal fi) => fi.Summary() ?? new { configured = false }).RequireAuthorization(); // resumo do mês, só quando configurada
}
}
