using System.Net;
using System.Net.Http.Json;
using IxteNo.Services;

namespace IxteNo.Tests;

/// <summary>Access and system jobs over HTTP against the running program.</summary>
[Collection("app")]
public class AccessTests(AppFixture app)
{
    /// <summary>
    /// Tests in the "app" collection share one running program and run one after another. Users,
    /// lockouts and the recovery code carry over between them, so each test uses its own names.
    /// </summary>
    [Fact]
    public async Task Own_account_forced_change_then_name_and_password()
    {
        // AddUser's default password is "senha123", which the login below uses.
        app.AddUser("maria", "operador", mustChange: true);
        var c = app.Client();
        var login = await (await c.PostAsJsonAsync("/api/login", new { username = "maria", password = "senha123" })).Body();
        Assert.True(login.GetProperty("mustChange").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/me/force-password", new { password = "nova123" })).StatusCode);
        // The first change cleared MustChange, so a second forced change is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/me/force-password", new { password = "nova456" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/me/profile", new { name = "Maria Silva" })).StatusCode);
        Assert.Equal("Maria Silva", (await (await c.GetAsync("/api/status")).Body()).GetProperty("user").GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/me/password", new { current = "errada", password = "outra123" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/me/password", new { current = "nova123", password = "outra123" })).StatusCode);
        // A successful login proves the last password was stored.
        await app.Login("maria", "outra123");
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_login()
    {
        var c = app.Client();
        // The name does not exist, yet five failures still lock it. The sixth attempt gets 429
        // before any password check. "ninguem" stays locked for the rest of the collection.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await c.PostAsJsonAsync("/api/login", new { username = "ninguem", password = "x" })).StatusCode);
        Assert.Equal((HttpStatusCode)429, (await c.PostAsJsonAsync("/api/login", new { username = "ninguem", password = "x" })).StatusCode);
    }

    [Fact]
    public async Task Recovery_code_is_admin_only_and_single_use()
    {
        app.AddUser("leitor", "consulta");
        var reader = await app.Login("leitor", "senha123");
        // Issuing a recovery code is admin-only, so a "consulta" user gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsJsonAsync("/api/me/recovery-code", new { current = "senha123" })).StatusCode);
        var anon = app.Client();
        // A valid code still fails for a non-admin account.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/recover", new { username = "leitor", code = app.RecoveryCode, password = "tomada1" })).StatusCode);

        var admin = await app.Login();
        // Issuing a new code replaces the fixture's code, so app.RecoveryCode is stale from here
        // on.
        var issued = await admin.PostAsJsonAsync("/api/me/recovery-code", new { current = AppFixture.AdminPassword });
        var code = (await issued.Body()).GetProperty("code").GetString()!;
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/recover", new { username = AppFixture.Admin, code = app.RecoveryCode, password = "tomada1" })).StatusCode);
        // The lowercase code is accepted. The password is reset to the same value, so later logins
        // in the collection still work.
        var ok = await anon.PostAsJsonAsync("/api/recover", new { username = AppFixture.Admin, code = code.ToLowerInvariant(), password = AppFixture.AdminPassword });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.NotEqual(code, (await ok.Body()).GetProperty("recoveryCode").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/recover", new { username = AppFixture.Admin, code, password = AppFixture.AdminPassword })).StatusCode);
    }

    [Fact]
    public async Task Profile_user_gets_its_levels_and_dashboard_blocks()
    {
        var users = new Users(app.Db());
        // Levels are written straight to the database. A profile user's role is "p:" followed by
        // the profile id.
        var pid = users.CreateProfile("Caixa", new() { ["vendas"] = 2 });
        app.AddUser("caixa", "p:" + pid);
        var c = app.Client();
        var me = await (await c.PostAsJsonAsync("/api/login", new { username = "caixa", password = "senha123" })).Body();
        Assert.Equal(2, me.GetProperty("perms").GetProperty("vendas").GetInt32());
        // Areas the profile does not mention come back as level 0.
        Assert.Equal(0, me.GetProperty("perms").GetProperty("financeiro").GetInt32());
        Assert.Equal("Caixa", me.GetProperty("rolelabel").GetString());
        var dash = await (await c.GetAsync("/api/dashboard")).Body();
        Assert.Equal(7, dash.GetProperty("sales").GetProperty("days").GetArrayLength());
        // Without "financeiro" access, the dashboard returns finance as null instead of refusing
        // the request.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, dash.GetProperty("finance").ValueKind);
        var full = await (await (await app.Login()).GetAsync("/api/dashboard")).Body();
        Assert.Equal(1, full.GetProperty("finance").GetProperty("accounts").GetInt32());
    }

    [Fact]
    public async Task Users_and_profiles_routes_sit_behind_the_licence_gate()
    {
        var c = await app.Login();
        // The fixture has no license, so even the admin is stopped by the 402 gate on these
        // routes.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await c.GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await c.PostAsJsonAsync("/api/profiles", new { name = "X", perms = new { vendas = 1 } })).StatusCode);
    }

    [Fact]
    public async Task Settings_are_validated_and_stored_for_the_next_start()
    {
        var c = await app.Login();
        // Port 80 is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/settings", new { port = 80, lan = false })).StatusCode);
        var ok = await c.PostAsJsonAsync("/api/settings", new { port = app.Port, lan = false, updateUrl = "http://127.0.0.1:9/feed" });
        Assert.True((await ok.Body()).GetProperty("restart").GetBoolean());
        var s = await (await c.GetAsync("/api/settings")).Body();
        Assert.Equal(app.Port, s.GetProperty("port").GetInt32());
        Assert.Equal("http://127.0.0.1:9/feed", s.GetProperty("updateUrl").GetString());

        var check = await (await c.PostAsync("/api/updates/check", null)).Body();
        // An update check is refused when the program is not running from the installer.
        Assert.Contains("fora do instalador", check.GetProperty("error").GetString());
        Assert.Equal("1.0.0", (await (await c.GetAsync("/api/updates")).Body()).GetProperty("current").GetString());
        Assert.Equal(0, (await (await c.PostAsync("/api/updates/clean", null)).Body()).GetProperty("removed").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/updates/disk")).StatusCode);
    }

    [Fact]
    public async Task Diagnostics_carry_items_support_text_and_lan_address()
    {
        var d = await (await (await app.Login()).GetAsync("/api/diagnostics")).Body();
        Assert.True(d.GetProperty("items").GetArrayLength() > 3);
        Assert.StartsWith("Diagnóstico do IxteNo", d.GetProperty("text").GetString());
        var ip = d.GetProperty("lanIp");
        // lanIp may be null. When present, it must parse as an IP address.
        Assert.True(ip.ValueKind == System.Text.Json.JsonValueKind.Null || IPAddress.TryParse(ip.GetString(), out _));
    }

    [Fact]
    public async Task Backup_run_list_restore_and_external_destination()
    {
        var c = await app.Login();
        var file = (await (await c.PostAsync("/api/backup/run", null)).Body()).GetProperty("file").GetString();
        var list = await (await c.GetAsync("/api/backup/list")).Body();
        Assert.Contains(list.GetProperty("backup").EnumerateArray(), b => b.GetProperty("arquivo").GetString() == file);
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/backup/restore", new { name = file, where = "local" })).StatusCode);
        // A name that reaches outside the backup folder is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/backup/restore", new { name = "../dados.db", where = "local" })).StatusCode);
        // An upload that is not a database is refused with 400.
        var junk = await c.PostAsync("/api/backup/restore/upload", new ByteArrayContent("não sou um banco"u8.ToArray()));
        Assert.Equal(HttpStatusCode.BadRequest, junk.StatusCode);

        var dest = TestData.NewDir();
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/backup/destination", new { path = dest })).StatusCode);
        var run = await (await c.PostAsync("/api/backup/run", null)).Body();
        Assert.True(run.GetProperty("externalOk").GetBoolean());
        Assert.True(File.Exists(Path.Combine(dest, run.GetProperty("file").GetString()!)));
        // An empty path clears the external destination, and the list then reports dest as null.
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/backup/destination", new { path = "" })).StatusCode);
        Assert.Equal(System.Text.Json.JsonValueKind.Null, (await (await c.GetAsync("/api/backup/list")).Body()).GetProperty("dest").ValueKind);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsync("/api/backup/destination/browse", null)).StatusCode);
    }

    [Fact]
    public async Task Licence_server_refusal_keeps_the_install_unregistered()
    {
        var c = await app.Login();
        var reg = await c.PostAsJsonAsync("/api/license/register", new
        {
            customerName = "Loja", document = "11.222.333/0001-81", contactName = "Ana", email = "a@loja.com", phone = "63 99999-0000", activationCode = "",
        });
        Assert.Equal(HttpStatusCode.BadRequest, reg.StatusCode);
        Assert.Equal("Cadastro recusado pelo servidor de licenças.", (await reg.Body()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsync("/api/license/extension", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/license/install", new { json = "lixo" })).StatusCode);
        // A payload with a bad signature is accepted as input but reported as invalid. It does not
        // register the install.
        var unsigned = await (await c.PostAsJsonAsync("/api/license/install", new { json = """{"payload":{"customer":"x","expires":"2099-01-01"},"signature":"AAAA"}""" })).Body();
        Assert.False(unsigned.GetProperty("valid").GetBoolean());
        Assert.Equal("unregistered", (await (await c.GetAsync("/api/license/status")).Body()).GetProperty("state").GetString());
        Assert.Equal(HttpStatusCode.PaymentRequired, (await c.GetAsync("/api/stock")).StatusCode);
    }

    [Fact]
    public async Task Support_needs_a_login_and_without_licence_answers_as_the_code_does()
    {
        // The support routes require a login, and the cookie handler answers 401 instead of
        // redirecting.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client().PostAsJsonAsync("/api/support/share", new { action = "start" })).StatusCode);
        var c = await app.Login();
        // The answer is 409 here, not 402, so the license gate does not stop this path in this
        // setup.
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsJsonAsync("/api/support/open", new { subject = "Preciso de ajuda" })).StatusCode);
        Assert.True((await (await c.GetAsync("/api/support/poll")).Body()).GetProperty("none").GetBoolean());
    }
}

/// <summary>A saved port is applied by /api/restart: the relaunched program answers there.</summary>
public class RestartTests : IClassFixture<AppFixture>
{
    /// <summary>
    /// This class uses its own AppFixture instance, not the "app" collection. The restart ends that
    /// program and moves it to another port.
    /// </summary>
    private readonly AppFixture app;
    public RestartTests(AppFixture app) => this.app = app;

    [Fact]
    public async Task Restart_applies_the_saved_port()
    {
        var c = await app.Login();
        var port = TestData.FreePort();
        await c.PostAsJsonAsync("/api/settings", new { port, lan = false });
        // The program exits inside the request (Startup.Restart), so no answer is awaited.
        try { await c.PostAsync("/api/restart", null); } catch (HttpRequestException) { }
        // Success means the relaunched program answers on the new port.
        await TestData.WaitFor($"http://127.0.0.1:{port}/api/ping");
    }
}

/// <summary>Users and profiles as DI builds them, on a fresh database.</summary>
public class UsersTests
{
    [Fact]
    public void Profile_rules_and_levels()
    {
        var users = new Users(TestData.NewDatabase());
        // Both profile requests are rejected. The second one gives no area a level above 0.
        Assert.NotNull(users.ValidateProfile(new AccessProfileReq("Operador", new() { ["vendas"] = 1 }), null, out _, out _));
        Assert.NotNull(users.ValidateProfile(new AccessProfileReq("Nada", new() { ["vendas"] = 0 }), null, out _, out _));
        // The profile name is trimmed, and a level of 7 is stored as 2.
        Assert.Null(users.ValidateProfile(new AccessProfileReq(" Compras ", new() { ["compras"] = 7, ["xyz"] = 2 }), null, out var perms, out var name));
        var id = users.CreateProfile(name, perms);
        Assert.Equal(2, users.Perms("p:" + id)["compras"]);
        Assert.Equal(0, users.Perms("p:" + id)["vendas"]);

        var uid = users.Create("joao", "João", "p:" + id, "senha123", mustChange: true);
        Assert.True(users.Get(uid)!.MustChange);
        // Deleting fails while a user still has the profile. It succeeds once that user moves to
        // another role.
        Assert.NotNull(users.DeleteProfile(users.Profile(id)!));
        users.Update(uid, "João", "consulta", true);
        Assert.Null(users.DeleteProfile(users.Profile(id)!));
        Assert.Null(users.Profile(id));
    }
}
