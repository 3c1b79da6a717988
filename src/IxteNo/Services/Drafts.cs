/*
 * Stores held sales ("espera") and quotes ("orcamento") in sale_drafts, keeping their items as a
 * JSON array in one column. Validate checks a request before Create or Update, which both bind the
 * parameters built by P. Reads go through Sel and Map, which derive subtotal, total and expiry
 * from the stored JSON. Discard and Converted close a draft: held sales are deleted, while quotes
 * keep their row with a new status. P parses ValidUntil for quotes, so a request that skipped
 * Validate can throw there.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using static System.Convert;

namespace IxteNo.Services;

public record DraftRow(long Id, string Kind, long? CustomerId, string Customer, decimal Discount, string? Notes,
    string? ValidUntil, string? Label, string Status, long? SaleId, string? CreatedBy, string CreatedAt, DraftItem[] Items,
    decimal Subtotal, decimal Total, bool Expired);

/// <summary>Vendas em espera e orçamentos — rascunhos fora do caixa.</summary>
public class Drafts
{
    /// <summary>Valores de sale_drafts.kind.</summary>
    public const string Orcamento = "orcamento", Espera = "espera";

    private Database db;

    public Drafts(Database db) => this.db = db;

    /// <summary>
    /// Map reads columns by position, so this column order must stay in step with it. The customer
    /// name is an empty string when there is no customer.
    /// </summary>
    private const string Sel = "SELECT d.id,d.kind,d.customer_id,COALESCE(p.name,''),d.discount,d.notes,d.valid_until,d.label,d.status,d.sale_id,d.created_by,d.created_at,d.items FROM sale_drafts d LEFT JOIN people p ON p.id=d.customer_id";

    /// <summary>
    /// Money is stored as a REAL column and converted to decimal on read.
    /// </summary>
    private static decimal M(SqliteDataReader r, int i) => ToDecimal(r.GetDouble(i));

    private static DraftRow Map(SqliteDataReader r)
    {
        var items = JsonSerializer.Deserialize<DraftItem[]>(r.GetString(12), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? Array.Empty<DraftItem>();
        // Worked example: items 2 × 10.005 round to 20.01; a stored discount of 30 is capped at
        // 20.01, giving a total of 0. The row's Discount field still carries the uncapped stored
        // value.
        var subtotal = Math.Round(items.Sum(i => i.Qty * i.UnitPrice), 2);
        var discount = Math.Min(subtotal, M(r, 4));
        var validUntil = r.IsDBNull(6) ? null : r.GetString(6);
        // Expired is set only for open quotes whose date is before today. Comparing the strings
        // ordinally works because P always stores dates as yyyy-MM-dd.
        return new(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetInt64(2), r.GetString(3),
            M(r, 4), r.IsDBNull(5) ? null : r.GetString(5), validUntil, r.IsDBNull(7) ? null : r.GetString(7),
            r.GetString(8), r.IsDBNull(9) ? null : r.GetInt64(9), r.IsDBNull(10) ? null : r.GetString(10),
            r.GetString(11), items, subtotal, subtotal - discount,
            r.GetString(1) == "orcamento" && r.GetString(8) == "aberto" && validUntil != null &&
            string.Compare(validUntil, DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.Ordinal) < 0);
    }

    /// <summary>
    /// Returns newest first, up to 300 rows. With all=false, only open drafts are listed.
    /// </summary>
    public List<DraftRow> List(string kind, bool all) => db.Query(
        Sel + " WHERE d.kind=$k " + (all ? "" : "AND d.status='aberto'") + " ORDER BY d.id DESC LIMIT 300", Map,
        ("$k", kind));

    public DraftRow? Get(long id) => db.Query(Sel + " WHERE d.id=$i", Map, ("$i", id)).FirstOrDefault();

    public string? Validate(DraftReq r)
    {
        if (r.Kind != "espera" && r.Kind != "orcamento") return "Tipo inválido.";
        // Items with a quantity of zero or below are ignored, matching P, which drops them when
        // serializing.
        var items = (r.Items ?? Array.Empty<DraftItem>()).Where(i => i.Qty > 0).ToArray();
        if (items.Length == 0) return "Inclua ao menos um item.";
        if (items.Any(i => i.UnitPrice < 0)) return "O preço não pode ser negativo.";
        if (r.Discount < 0) return "O desconto não pode ser negativo.";
        // Only a positive id is looked up. A null or non-positive id means no customer, and P
        // stores it as null.
        if (r.CustomerId is > 0 && db.Query<int>("SELECT 1 FROM people WHERE id=$i", _ => 1, ("$i", r.CustomerId)).Count == 0)
            return "Cliente não encontrado.";
        // A validity date is required only for quotes.
        if (r.Kind == "orcamento" && !DateTime.TryParse(r.ValidUntil, out _)) return "Informe até quando o orçamento é válido.";
        foreach (var i in items)
            if (db.Query<int>("SELECT 1 FROM products WHERE id=$i", _ => 1, ("$i", i.ProductId)).Count == 0)
                return "Há um produto que não existe mais.";
        return null;
    }

    private (string, object?)[] P(DraftReq r, string user) =>
    [
        ("$k", r.Kind), ("$c", r.CustomerId is > 0 ? r.CustomerId : null), ("$d", (double)r.Discount),
        ("$n", string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim()),
        ("$v", r.Kind == "orcamento" ? DateTime.Parse(r.ValidUntil!).ToString("yyyy-MM-dd") : null),
        ("$l", string.IsNullOrWhiteSpace(r.Label) ? null : r.Label.Trim()),
        ("$i", JsonSerializer.Serialize((r.Items ?? Array.Empty<DraftItem>()).Where(i => i.Qty > 0))),
        ("$u", user)
    ];

    public long Create(DraftReq r, string user)
    {
        db.Execute("INSERT INTO sale_drafts(kind,customer_id,discount,notes,valid_until,label,items,created_by) VALUES($k,$c,$d,$n,$v,$l,$i,$u)", P(r, user));
        return db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
    }

    public void Update(long id, DraftReq r, string user)
    {
        // Kind and creator are fixed at creation, so their parameters are removed. Status is not
        // changed here.
        db.Execute("UPDATE sale_drafts SET customer_id=$c,discount=$d,notes=$n,valid_until=$v,label=$l,items=$i WHERE id=$id",
            P(r, user).Where(x => x.Item1 != "$k" && x.Item1 != "$u").Append(("$id", id)).ToArray());
    }

    /// <summary>Remove a espera ou marca o orçamento como cancelado.</summary>
    public void Discard(DraftRow d)
    {
        // Works on any status.
        if (d.Kind == "espera") db.Execute("DELETE FROM sale_drafts WHERE id=$i", ("$i", d.Id));
        else db.Execute("UPDATE sale_drafts SET status='cancelado' WHERE id=$i", ("$i", d.Id));
    }

    /// <summary>Liga o que virou venda à venda feita no caixa.</summary>
    public void Converted(long id, long saleId)
    {
        var d = Get(id);
        // Only open drafts are converted, so a repeated call or a missing id does nothing.
        if (d == null || d.Status != "aberto") return;
        if (d.Kind == "espera") db.Execute("DELETE FROM sale_drafts WHERE id=$i", ("$i", id));
        else db.Execute("UPDATE sale_drafts SET status='convertido',sale_id=$s WHERE id=$i", ("$s", saleId), ("$i", id));
    }
}
