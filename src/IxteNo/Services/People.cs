/*
 * Stores people in one SQLite table and keeps their roles in a single comma-joined text column.
 * Map splits that column back into an array, and Search matches it one whole token at a time.
 * Validate builds a normalized copy of a request and returns the first error message, or null when
 * it is valid. Create and Update write a request through the shared Params list. Search builds one
 * WHERE clause and one parameter list and uses them for both the count and the paged query, so the
 * total and the page use the same filter. SetActive only flags a row and keeps it.
 */
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

// Cadastro único de pessoas: clientes, fornecedores e outros respondem por este domínio.
// Papéis ficam em "roles" (csv); o CRUD e a busca vivem aqui.
public class People(Database db)
{
    /// <summary>
    /// The only accepted role names. Validate rejects any other name, and Search ignores a role
    /// filter that is not in this list.
    /// </summary>
    public static readonly string[] Roles = ["cliente", "fornecedor", "outro"];

    /// <summary>
    /// The column order here must match the indexes Map reads, from 0 for id to 19 for state_reg.
    /// </summary>
    const string Cols = "id,kind,name,trade_name,document,roles,phone,whatsapp,email,zip,street,number,complement,district,city,state,notes,active,updated_at,state_reg";

    /// <summary>
    /// Turns SQL NULL into a C# null for optional text columns.
    /// </summary>
    static string? S(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Roles are split with empty entries removed, so a stored empty string gives an empty array.
    /// The active flag counts only the value 1 as true.
    /// </summary>
    static PersonRow Map(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), S(r, 3), S(r, 4),
        r.GetString(5).Split(',', StringSplitOptions.RemoveEmptyEntries),
        S(r, 6), S(r, 7), S(r, 8), S(r, 9), S(r, 10), S(r, 11), S(r, 12), S(r, 13), S(r, 14), S(r, 15), S(r, 16),
        r.GetInt32(17) == 1, r.GetString(18), S(r, 19));

    /// <summary>
    /// Returns one page of matches plus the total row count before paging, ordered
    /// case-insensitively by name.
    /// </summary>
    public (List<PersonRow> Items, int Total) Search(string? q, string? role, string? status, int page, int size)
    {
        var where = new List<string>();
        var ps = new List<(string, object)>();
        if (!string.IsNullOrWhiteSpace(q))
        {
            where.Add("(name LIKE $q COLLATE NOCASE OR trade_name LIKE $q COLLATE NOCASE OR document LIKE $d OR phone LIKE $d OR whatsapp LIKE $d OR email LIKE $q COLLATE NOCASE)");
            // Digits go into a separate pattern, so "123.456" still finds a document or phone
            // stored as plain digits.
            var digits = Docs.Digits(q);
            ps.Add(("$q", $"%{q.Trim()}%"));
            // With no digits in the query, "%%" would match every row, so $d gets a one-character
            // pattern with no wildcards that matches only a field equal to that character.
            ps.Add(("$d", digits.Length > 0 ? $"%{digits}%" : "\x01"));
        }
        // Wrapping the stored list in commas makes the match whole-token. For example,
        // ",cliente,fornecedor," matches "%,fornecedor,%", but a role that only contains another
        // as a substring does not match.
        if (Roles.Contains(role))
        {
            where.Add("(',' || roles || ',') LIKE $r");
            ps.Add(("$r", $"%,{role},%"));
        }
        // Any other status value, including null, applies no active filter.
        if (status == "ativo") where.Add("active = 1");
        else if (status == "inativo") where.Add("active = 0");
        var w = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";

        // The count reuses the same WHERE clause and parameters without the limit and offset.
        var total = db.Query("SELECT COUNT(*) FROM people " + w, r => r.GetInt32(0), ps.ToArray()).First();
        // A page below 1 is treated as 1. With page 3 and size 20 the offset is (3-1)*20 = 40.
        var args = ps.Concat([("$lim", size), ("$off", (Math.Max(page, 1) - 1) * size)]).ToArray();
        var items = db.Query($"SELECT {Cols} FROM people {w} ORDER BY name COLLATE NOCASE LIMIT $lim OFFSET $off", Map, args);
        return (items, total);
    }

    /// <summary>
    /// This repeats the Cols list inline, so it must keep the same order for Map.
    /// </summary>
    public PersonRow? Get(long id) =>
        db.Query("SELECT id,kind,name,trade_name,document,roles,phone,whatsapp,email,zip,street,number,complement,district,city,state,notes,active,updated_at,state_reg FROM people WHERE id=$i", Map, ("$i", id)).FirstOrDefault();

    /// <summary>
    /// Expects the document as digits only, which is how Validate stores it. Used by Validate for
    /// its uniqueness check.
    /// </summary>
    public PersonRow? ByDocument(string doc) =>
        db.Query("SELECT id,kind,name,trade_name,document,roles,phone,whatsapp,email,zip,street,number,complement,district,city,state,notes,active,updated_at,state_reg FROM people WHERE document=$d", Map, ("$d", doc)).FirstOrDefault();

    /// <summary>
    /// Blank or whitespace-only text becomes null, and any other text is trimmed.
    /// </summary>
    static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Roles are joined with commas, the format that Map splits and the Search role filter depends
    /// on. Any Active value other than an explicit false is stored as 1.
    /// </summary>
    static (string, object)[] Params(PersonReq r) =>
    [
        ("$kind", r.Kind), ("$name", r.Name), ("$trade", r.TradeName), ("$doc", r.Document),
        ("$roles", string.Join(",", r.Roles)), ("$phone", r.Phone), ("$wa", r.Whatsapp), ("$email", r.Email),
        ("$zip", r.Zip), ("$street", r.Street), ("$num", r.Number), ("$comp", r.Complement),
        ("$dist", r.District), ("$city", r.City), ("$uf", r.State), ("$notes", r.Notes),
        ("$active", r.Active != false ? 1 : 0), ("$ie", r.StateReg),
    ];

    /// <summary>
    /// Inserts the person and then reads back the new id with last_insert_rowid().
    /// </summary>
    public long Create(PersonReq r)
    {
        db.Execute("INSERT INTO people(kind,name,trade_name,document,roles,phone,whatsapp,email,zip,street,number,complement,district,city,state,notes,active,state_reg) VALUES($kind,$name,$trade,$doc,$roles,$phone,$wa,$email,$zip,$street,$num,$comp,$dist,$city,$uf,$notes,$active,$ie)", Params(r));
        return db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
    }

    /// <summary>
    /// Overwrites every column from the request and stamps updated_at with local time.
    /// </summary>
    public void Update(long id, PersonReq r) =>
        db.Execute("UPDATE people SET kind=$kind,name=$name,trade_name=$trade,document=$doc,roles=$roles,phone=$phone,whatsapp=$wa,email=$email,zip=$zip,street=$street,number=$num,complement=$comp,district=$dist,city=$city,state=$uf,notes=$notes,active=$active,state_reg=$ie,updated_at=datetime('now','localtime') WHERE id=$id", [.. Params(r), ("$id", id)]);

    /// <summary>Valida e normaliza o cadastro. null = ok; senão a mensagem.</summary>
    public string? Validate(PersonReq r, long? id, out PersonReq clean)
    {
        // Roles are trimmed and lowercased before any check, so " Cliente " is accepted as
        // "cliente".
        var roles = (r.Roles ?? []).Select(x => (x ?? "").Trim().ToLowerInvariant()).ToArray();
        // The document keeps only its digits. An empty result is stored as null rather than as an
        // empty string.
        var doc = Docs.Digits(r.Document);
        // The clean copy is filled in before the checks run, so the caller gets it normalized even
        // when an error message is returned.
        clean = r with
        {
            Kind = (r.Kind ?? "").Trim().ToUpperInvariant(), Name = Clean(r.Name)!, TradeName = Clean(r.TradeName)!,
            Document = doc.Length > 0 ? doc : null!, Roles = roles,
            Phone = Clean(Docs.Digits(r.Phone))!, Whatsapp = Clean(Docs.Digits(r.Whatsapp))!, Email = Clean(r.Email)!,
            Zip = Clean(Docs.Digits(r.Zip))!, Street = Clean(r.Street)!, Number = Clean(r.Number)!, Complement = Clean(r.Complement)!,
            District = Clean(r.District)!, City = Clean(r.City)!, State = Clean(r.State)?.ToUpperInvariant()!, Notes = Clean(r.Notes)!,
            StateReg = Clean(r.StateReg)?.ToUpperInvariant(),
        };
        // The checks run in order and stop at the first failure, so only one message is returned
        // at a time.
        if (clean.Name is null) return "Informe o nome.";
        if (clean.Kind is not ("F" or "J")) return "Tipo de pessoa inválido (F ou J).";
        if (roles.Length == 0) return "Marque ao menos um papel: cliente, fornecedor ou outro.";
        // A repeated role is rejected as well. For example, ["cliente","cliente"] has 1 distinct
        // value but length 2.
        if (roles.Any(x => !Roles.Contains(x)) || roles.Distinct().Count() != roles.Length) return "Papel inválido.";
        if (doc.Length > 0)
        {
            // The check-digit test depends on the kind: F requires a valid CPF and J requires a
            // valid CNPJ.
            if (clean.Kind == "F" && !Docs.ValidCpf(doc)) return "CPF inválido.";
            if (clean.Kind == "J" && !Docs.ValidCnpj(doc)) return "CNPJ inválido.";
            // When id is null (creating a person), any existing holder of the document is a
            // conflict. When id is set, only a different person is a conflict.
            if (ByDocument(doc) is { } other && other.Id != id) return $"Este documento já está no cadastro de \"{other.Name}\".";
        }
        return null;
    }

    /// <summary>
    /// Turns a person on or off without deleting the row, and stamps updated_at.
    /// </summary>
    public void SetActive(long id, bool active) =>
        db.Execute("UPDATE people SET active=$a, updated_at=datetime('now','localtime') WHERE id=$i", ("$a", active ? 1 : 0), ("$i", id));
}
