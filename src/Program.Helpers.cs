/*
 * Maps API paths to the sectors that guard them and holds the user, password and claim helpers
 * used around login and permissions. Main blocks on MainAsync. OpenApi marks the paths every
 * operator may use. For other paths, ApiSector names one required sector and ApiAlt lists sectors
 * that also grant access. SellerScope and CmdOp read sector levels from the signed-in user's
 * claims.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;
using IxteNo.Services;

internal partial class Program {
static void Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

// Inicialização com o Windows: ligada na instalação/atualização (versão), desligada na desinstalação (null).
static void SetStartup(string? version) { if (version is null) Startup.Disable(); else Startup.Enable(); }

// Rotas que o operador sempre pode usar (independe do perfil dele).
internal static bool OpenApi(string p) => !p.StartsWith("/api/") ||
    p is "/api/status" or "/api/logout" or "/api/login" or "/api/setup" or "/api/recover" or "/api/restart"
        or "/api/dashboard" || p == "/api/ping" || p.StartsWith("/api/license") || p.StartsWith("/api/diagnostic") || p.StartsWith("/api/support")
        || p.StartsWith("/api/backup") || p.StartsWith("/api/update") || p.StartsWith("/api/me") || p.StartsWith("/api/settings") || p.StartsWith("/api/fiscal/config");

// Rota -> setor que a protege (null = só precisa estar logado).
internal static string ApiSector(string p) {
    // The first matching prefix wins, so commission reports resolve to financeiro here before the
    // generic report checks below.
    if (p.StartsWith("/api/reports/commissions") || p.StartsWith("/api/commissions")) return "financeiro";
    if (p.StartsWith("/api/reports/stock")) return "estoque";
    if (p.StartsWith("/api/reports/sales")) return "vendas";
    if (p.StartsWith("/api/people")) return "cadastros";
    // Prefix match: "/api/products/5" gives estoque, and ApiAlt also lets vendas or compras
    // through.
    if (p.StartsWith("/api/products") || p.StartsWith("/api/groups") || p.StartsWith("/api/lookup") || p.StartsWith("/api/barcodes") || p.StartsWith("/api/stock") || p.StartsWith("/api/inventory")) return "estoque";
    if (p.StartsWith("/api/purchases") || p.StartsWith("/api/reports/suggestions")) return "compras";
    // "/api/fiscal/nfce" needs vendas, while "/api/fiscal/config" is already open through OpenApi.
    if (p.StartsWith("/api/sales") || p.StartsWith("/api/returns") || p.StartsWith("/api/fiado") || p.StartsWith("/api/drafts") || p.StartsWith("/api/fiscal/nfce")) return "vendas";
    // "/api/finance/accounts" lands here as financeiro; ApiAlt adds vendas for it.
    if (p.StartsWith("/api/finance") || p.StartsWith("/api/machines") || p.StartsWith("/api/cash") || p.StartsWith("/api/pay-methods")) return "financeiro";
    return null;
}

// Rota protegida nas duas pontas: libera se tem o setor de uma OU de outra.
internal static string[] ApiAlt(string p) {
    if (p.StartsWith("/api/products") || p.StartsWith("/api/groups") || p.StartsWith("/api/lookup")) return new[] { "estoque", "vendas", "compras" };
    if (p.StartsWith("/api/people")) return new[] { "cadastros", "vendas", "compras", "financeiro" };
    if (p.StartsWith("/api/finance/accounts") || p.StartsWith("/api/machines") || p.StartsWith("/api/pay-methods")) return new[] { "financeiro", "vendas" };
    if (p.StartsWith("/api/commissions/sellers")) return new[] { "financeiro", "vendas" };
    // An empty array means no alternatives, so only the ApiSector sector applies.
    return Array.Empty<string>();
}

/// <summary>
/// The role label uses the profile name, and perms come from the role.
/// </summary>
internal static object UserObj(UserRow u, Users users) => new {
    u.Id, u.Username, u.Name, u.Role, rolelabel = Users.RoleLabel(u.Role, u.ProfileName), perms = users.Perms(u.Role), u.Active, u.MustChange, u.LastLogin
};

/// <summary>
/// Short-circuit: role[2..] is parsed only for profile roles, so short role strings are not sliced;
/// a failed parse or missing profile passes a null name.
/// </summary>
internal static string RoleLbl(Users users, string role) => Users.RoleLabel(role, Users.IsProfile(role) && long.TryParse(role[2..], out var pid) ? users.Profile(pid)?.Name : null);

/// <summary>
/// Returns null when valid: "123456" passes, while "12345" and whitespace fail.
/// </summary>
internal static string PassCheck(string pw) => !string.IsNullOrWhiteSpace(pw) && pw.Length >= 6 ? null : "Use uma senha de pelo menos 6 caracteres.";

internal static string UserCheck(string u) {
    // Length and characters are checked after trimming, so " ana " passes.
    if (!string.IsNullOrWhiteSpace(u) && Regex.IsMatch(u.Trim(), "^[A-Za-z0-9._-]{3,30}$")) return null;
    return "Usuário: 3 a 30 letras, números, ponto, traço ou sublinhado.";
}

/// <summary>
/// Only a hash of the normalized code is stored, under "recovery_hash".
/// </summary>
internal static void SetRecoveryCode(Database d, string code) => d.Set("recovery_hash", Passwords.Hash(Passwords.NormalizeCode(code)));

/// <summary>
/// Throws when the NameIdentifier claim is missing or not numeric.
/// </summary>
internal static long UserId(HttpContext h) => long.Parse(h.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

/// <summary>
/// A null body is sent as an empty JSON object with the tuple's status code.
/// </summary>
internal static IResult Wrap((int code, JsonNode body) r) => Results.Json(r.body ?? new JsonObject(), statusCode: r.code);

/// <summary>
/// estoque needs level 2, but compras or financeiro at level 1 is enough.
/// </summary>
internal static bool CmdOp(HttpContext h) => Users.Level(h.User, "estoque") >= 2 || Users.Level(h.User, "compras") >= 1 || Users.Level(h.User, "financeiro") >= 1;

/// <summary>
/// Relatórios restritos: quem não é administrador nem tem acesso ao Financeiro não vê custo,
/// margem nem valor do estoque.
/// </summary>
internal static bool SellerScope(HttpContext h) => !h.User.IsInRole(Roles.Admin) && Users.Level(h.User, "financeiro") < 1;
} // fim da classe Program
