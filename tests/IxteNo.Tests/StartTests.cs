using System.Net;
using System.Net.Http.Json;

namespace IxteNo.Tests;

/// <summary>
/// Tests in the "app" collection share one running app, so setup has already been done once by the
/// time any of them runs.
/// </summary>
[Collection("app")]
public class StartTests(AppFixture app)
{
    [Fact]
    public async Task Setup_login_and_status_show_the_user()
    {
        var c = await app.Login();
        var s = await (await c.GetAsync("/api/status")).Body();
        Assert.True(s.GetProperty("logged").GetBoolean());
        Assert.False(s.GetProperty("needsSetup").GetBoolean());
        Assert.Equal(AppFixture.Admin, s.GetProperty("user").GetProperty("username").GetString());
        // Four groups of four uppercase letters or digits joined by hyphens.
        Assert.Matches("^[A-Z0-9]{4}(-[A-Z0-9]{4}){3}$", app.RecoveryCode);
    }

    [Fact]
    public async Task Wrong_password_and_second_setup_are_refused()
    {
        var c = app.Client();
        var bad = await c.PostAsJsonAsync("/api/login", new { username = AppFixture.Admin, password = "errada!" });
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
        // A second setup is refused because the shared app already has its administrator.
        var again = await c.PostAsJsonAsync("/api/setup", new { name = "Outra", username = "outra", password = "segredo2" });
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
    }

    [Fact]
    public async Task Business_routes_answer_402_while_unregistered()
    {
        var c = await app.Login();
        var r = await c.GetAsync("/api/people");
        // A valid login is not enough: business routes answer 402 until the install is registered,
        // and the body says why.
        Assert.Equal(HttpStatusCode.PaymentRequired, r.StatusCode);
        Assert.Equal("unregistered", (await r.Body()).GetProperty("state").GetString());
    }

    [Fact]
    public async Task The_panel_opens_on_the_login_page()
    {
        // Any unknown path serves the panel page, which points at the setup and login endpoints.
        var html = await app.Client().GetStringAsync("/qualquer/caminho");
        Assert.Contains("/api/setup", html);
        Assert.Contains("/api/login", html);
    }
}
