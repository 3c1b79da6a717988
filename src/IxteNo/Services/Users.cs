/*
 * Keeps login accounts and access profiles in SQLite through the injected Database, and turns a
 * user row into a cookie ClaimsPrincipal. A role is either one of the three built-in strings or
 * "p:" followed by a profile id. Perms resolves either kind into a level from 0 to 2 for every key
 * in Areas, Principal stores that map as a JSON claim, and Level reads it back per request.
 * ValidateProfile cleans and checks form input before CreateProfile or UpdateProfile is called. A
 * static in-memory table of failed logins, shared by all instances and lost on restart, locks a
 * username for five minutes after five failures.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

public class Users(Database db)
{
    public static readonly string[] Roles = ["admin", "operador", "consulta"];
    /// <summary>
    /// The eighth column matches the role text against 'p:' || profile id, so it yields the
    /// profile's name for profile roles and NULL for built-in roles, which Map turns into null.
    /// </summary>
    private const string Cols = "id, username, name, role, active, must_change, last_login, (SELECT p.name FROM profiles p WHERE 'p:' || p.id = users.role)";
    /// <summary>
    /// The fourth column counts the users whose role points at the profile; DeleteProfile uses this
    /// count through ProfileRow.Users.
    /// </summary>
    private const string PSel = "SELECT p.id,p.name,p.perms,(SELECT COUNT(*) FROM users u WHERE u.role='p:' || p.id) FROM profiles p";

    public static readonly (string Key, string Label)[] Areas =
    [
        ("cadastros", "Cadastros (pessoas)"),
        ("estoque", "Estoque (produtos, etiquetas, importação)"),
        ("compras", "Compras"),
        ("vendas", "Vendas"),
        ("financeiro", "Financeiro (contas, caixa, cartões, DRE)"),
    ];

    public static string RoleLabel(string r, string? profileName = null) => r switch
    {
        "admin" => "Administrador",
        "operador" => "Operador",
        "consulta" => "Somente consulta",
        _ => profileName ?? r
    };

    public static bool IsProfile(string role) => role.StartsWith("p:");

    /// <summary>
    /// The column positions must follow the order in Cols; active and must_change are stored as 0/1
    /// integers.
    /// </summary>
    private static UserRow Map(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
        r.GetInt32(4) == 1, r.GetInt32(5) == 1,
        r.IsDBNull(6) ? null : r.GetString(6),
        r.IsDBNull(7) ? null : r.GetString(7));

    public bool Any() => db.Query("SELECT 1 FROM users LIMIT 1", r => 1).Count > 0;

    public List<UserRow> List() => db.Query($"SELECT {Cols} FROM users ORDER BY name COLLATE NOCASE", Map);

    public UserRow? Get(long id) => db.Query($"SELECT {Cols} FROM users WHERE id=$i", Map, ("$i", id)).FirstOrDefault();

    public UserRow? ByName(string username) =>
        db.Query($"SELECT {Cols} FROM users WHERE username=$u", Map, ("$u", username.Trim())).FirstOrDefault();

    public string? HashOf(long id) => db.Query("SELECT password_hash FROM users WHERE id=$i", r => r.GetString(0), ("$i", id)).FirstOrDefault();

    /// <summary>
    /// Counts only active users with the built-in admin role; profile roles never count here.
    /// </summary>
    public int ActiveAdmins() => db.Query("SELECT COUNT(*) FROM users WHERE role='admin' AND active=1", r => r.GetInt32(0)).First();

    public long Create(string username, string name, string role, string password, bool mustChange)
    {
        db.Execute("INSERT INTO users(username,name,password_hash,role,must_change) VALUES($u,$n,$h,$r,$m)",
            ("$u", username.Trim()), ("$n", name.Trim()), ("$h", Passwords.Hash(password)), ("$r", role), ("$m", mustChange ? 1 : 0));
        // Reads the rowid produced by the INSERT just above, which becomes the new user's id.
        return db.Query("SELECT last_insert_rowid()", r => r.GetInt64(0)).First();
    }

    public void Update(long id, string name, string role, bool active) =>
        db.Execute("UPDATE users SET name=$n, role=$r, active=$a WHERE id=$i", ("$n", name.Trim()), ("$r", role), ("$a", active ? 1 : 0), ("$i", id));

    public void SetName(long id, string name) => db.Execute("UPDATE users SET name=$n WHERE id=$i", ("$n", name.Trim()), ("$i", id));

    public void SetPassword(long id, string password, bool mustChange) =>
        db.Execute("UPDATE users SET password_hash=$h, must_change=$m WHERE id=$i", ("$h", Passwords.Hash(password)), ("$m", mustChange ? 1 : 0), ("$i", id));

    public void Touch(long id) => db.Execute("UPDATE users SET last_login=datetime('now','localtime') WHERE id=$i", ("$i", id));

    /// <summary>Níveis por área: 0 nada, 1 consulta, 2 gravar. Admin = tudo em 2.</summary>
    public Dictionary<string, int> Perms(string role)
    {
        // Every area starts at 0, so an unknown role, an unparsable profile id or a deleted
        // profile grants nothing.
        var p = Areas.ToDictionary(a => a.Key, _ => 0);
        switch (role)
        {
            case "admin": foreach (var a in Areas) p[a.Key] = 2; break;
            case "operador": foreach (var a in Areas) p[a.Key] = 2; break;
            case "consulta": foreach (var a in Areas) p[a.Key] = 1; break;
            default:
                // The id is the text after "p:", so "p:12" loads profile 12, while "p:x" fails the
                // parse and leaves all areas at 0. Stored keys not in Areas are ignored and values
                // are clamped, so 5 becomes 2 and -1 becomes 0.
                if (IsProfile(role) && long.TryParse(role[2..], out var pid))
                {
                    var prof = Profile(pid);
                    if (prof is not null)
                        foreach (var (k, v) in prof.Perms)
                            if (p.ContainsKey(k)) p[k] = Math.Clamp(v, 0, 2);
                }
                break;
        }
        return p;
    }

    public ClaimsPrincipal Principal(UserRow u)
    {
        var id = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, u.Id.ToString()),
            new Claim(ClaimTypes.Name, u.Username),
            new Claim("display", u.Name),
            new Claim(ClaimTypes.Role, IsProfile(u.Role) ? "perfil" : u.Role),
            new Claim("perms", JsonSerializer.Serialize(Perms(u.Role))),
        ], CookieAuthenticationDefaults.AuthenticationScheme);
        return new ClaimsPrincipal(id);
    }

    public static int Level(ClaimsPrincipal p, string area)
    {
        // Admin gets full access without reading the claim; operador has level 2 everywhere, but
        // only through the claim.
        if (p.IsInRole("admin")) return 2;
        try
        {
            // A missing claim is parsed as "{}" and malformed JSON lands in the catch, so both
            // give level 0.
            var d = JsonSerializer.Deserialize<Dictionary<string, int>>(p.FindFirstValue("perms") ?? "{}");
            return d?.GetValueOrDefault(area, 0) ?? 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Profile roles are valid only if the profile row still exists.
    /// </summary>
    public bool ValidRole(string role) => role != null && (Roles.Contains(role) ||
        (IsProfile(role) && long.TryParse(role[2..], out var pid) && Profile(pid) is not null));

    // ---------- perfis de acesso ----------
    private static ProfileRow PMap(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1),
        JsonSerializer.Deserialize<Dictionary<string, int>>(r.GetString(2)) ?? new(), r.GetInt32(3));

    public List<ProfileRow> Profiles() => db.Query($"{PSel} ORDER BY p.name COLLATE NOCASE", PMap);
    public ProfileRow? Profile(long id) => db.Query($"{PSel} WHERE p.id=$i", PMap, ("$i", id)).FirstOrDefault();

    /// <summary>Valida o formulário do perfil. null = ok; senão a mensagem.</summary>
    public string? ValidateProfile(AccessProfileReq r, long? id, out Dictionary<string, int> perms, out string name)
    {
        var nm = (r.Name ?? "").Trim();
        name = nm;
        // Levels are built from Areas alone, so extra request keys are dropped, missing ones
        // become 0 and out-of-range values are clamped. name and perms are set before any check so
        // the out values are always assigned.
        perms = Areas.ToDictionary(a => a.Key, a => Math.Clamp(r.Perms?.GetValueOrDefault(a.Key) ?? 0, 0, 2));
        if (nm.Length == 0) return "Informe o nome do perfil.";
        // Compared against the built-in labels, ignoring case, so "operador" clashes with
        // "Operador".
        if (Roles.Any(x => RoleLabel(x).Equals(nm, StringComparison.OrdinalIgnoreCase)))
            return "Esse nome já é de um perfil padrão. Escolha outro.";
        // dup is 0 when no row matches. When editing, a match on the profile's own id is allowed;
        // when creating, id is null and any match is rejected.
        var dup = db.Query("SELECT id FROM profiles WHERE name=$n COLLATE NOCASE", x => x.GetInt64(0), ("$n", nm)).FirstOrDefault();
        if (dup != 0 && dup != id) return "Já existe um perfil com esse nome.";
        if (perms.Values.All(v => v == 0)) return "Libere ao menos uma área para o perfil.";
        return null;
    }

    public long CreateProfile(string name, Dictionary<string, int> perms)
    {
        db.Execute("INSERT INTO profiles(name,perms) VALUES($n,$p)", ("$n", name), ("$p", JsonSerializer.Serialize(perms)));
        return db.Query("SELECT last_insert_rowid()", r => r.GetInt64(0)).First();
    }

    public void UpdateProfile(long id, string name, Dictionary<string, int> perms) =>
        db.Execute("UPDATE profiles SET name=$n,perms=$p WHERE id=$i", ("$n", name), ("$p", JsonSerializer.Serialize(perms)), ("$i", id));

    /// <summary>Retorna erro se o perfil está em uso; null se excluiu.</summary>
    public string? DeleteProfile(ProfileRow p)
    {
        // The count comes from the ProfileRow as loaded, not from a fresh query.
        if (p.Users > 0) return $"Este perfil está em uso por {p.Users} usuário(s). Troque o perfil deles antes de excluir.";
        db.Execute("DELETE FROM profiles WHERE id=$i", ("$i", p.Id));
        return null;
    }

    // tentativas em memória (desloquear com o tempo ou reiniciando o app)
    private static readonly ConcurrentDictionary<string, (int Count, DateTime Until)> Attempts = new();

    public static TimeSpan? LockedFor(string username)
    {
        // An expired lock returns null, but the entry stays until the next Failed or Succeeded
        // call.
        if (Attempts.TryGetValue(username.ToLowerInvariant(), out var a) && a.Until > DateTime.Now)
            return a.Until - DateTime.Now;
        return null;
    }

    /// <summary>
    /// Failures 1 to 4 only raise the count; the fifth gives (0, now + 5 minutes), so the count
    /// starts again at 0. Failures during a lock raise the count without extending Until.
    /// </summary>
    public static void Failed(string username) =>
        Attempts.AddOrUpdate(username.ToLowerInvariant(),
            _ => (1, DateTime.MinValue),
            (_, a) => a.Count + 1 >= 5 ? (0, DateTime.Now.AddMinutes(5)) : (a.Count + 1, a.Until));

    /// <summary>
    /// A successful login removes the entry, clearing both the count and any lock.
    /// </summary>
    public static void Succeeded(string username) => Attempts.TryRemove(username.ToLowerInvariant(), out _);
}
