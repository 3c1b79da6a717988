/*
 * Stock is kept as a ledger of signed movements in SQLite. A product's balance for one variant is
 * the sum of its movement quantities. Manual checks a request against the product's variants and
 * packages and turns it into one signed movement, which it writes through Add. Search builds one
 * optional filter and uses it for both a count query and a paged listing.
 */
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

/// <summary>
/// Movimento do razão de estoque (entrada, saída ou ajuste) por produto e
/// variação.
/// </summary>
public record MovementRow(long Id, long ProductId, string Product, string? Reference, long VariantId, string Variant, string Kind, decimal Qty, decimal? UnitCost, string? RefType, long? RefId, string? Note, string? User, string At);

public record MovementReq(long ProductId, long? VariantId, string Kind, decimal Qty, string? Note, long? PackageId = null);

public class Stock
{
    private readonly Database db;
    public Stock(Database db) => this.db = db;

    /// <summary>Saldo do produto na variação informada.</summary>
    public decimal Balance(long productId, long variantId) =>
        (decimal)db.Query("SELECT COALESCE(SUM(qty),0) FROM stock_movements WHERE product_id=$p AND variant_id=$v", r => r.GetDouble(0), ("$p", productId), ("$v", variantId)).First();

    /// <summary>Lança um movimento: kind 'entrada' |'saida'|'ajuste' (qty já com sinal).</summary>
    public void Add(long productId, long variantId, string kind, decimal qty, decimal? cost, string refType, long? refId, string? note, string? user) =>
        db.Execute("INSERT INTO stock_movements(product_id,variant_id,kind,qty,unit_cost,ref_type,ref_id,note,user_name) VALUES($p,$v,$k,$q,$c,$rt,$ri,$n,$u)",
            ("$p", productId), ("$v", variantId), ("$k", kind), ("$q", (double)qty), ("$c", cost), ("$rt", refType), ("$ri", refId), ("$n", note), ("$u", user));

    /// <summary>
    /// Entrada/saída/ajuste manual (tela de Estoque). Com embalagem, a
    /// quantidade é multiplicada pelo fator e a nota registra a quantidade e
    /// a embalagem.
    /// </summary>
    public string? Manual(MovementReq r, string? user, Products products)
    {
        var p = products.Get(r.ProductId);
        if (p is null)
            return "Produto não encontrado.";
        // Products without variants use variant id 0, and Balance and Add key on that same value.
        long varId = 0;
        if (p.HasVariants)
        {
            // `is not > 0` rejects a missing, zero or negative id, and the chosen variant must
            // also be active.
            if (r.VariantId is not > 0 || !p.Variants.Any(v => v.Id == r.VariantId && v.Active))
                return "Escolha o tamanho/cor.";
            varId = r.VariantId!.Value;
        }
        if (r.Kind is not ("entrada" or "saida" or "ajuste"))
            return "Tipo de movimentação inválido.";
        // Negative quantities are always rejected. Zero is allowed only for an adjustment, where
        // it means the counted stock is zero.
        if (r.Qty < 0 || (r.Kind != "ajuste" && r.Qty == 0))
            return "Informe uma quantidade maior que zero.";
        // Embalagem: a quantidade lançada vira pares; a nota guarda a conta.
        decimal fator = 1;
        string? packNote = null;
        if (r.PackageId is > 0)
        {
            var pk = p.Packages?.FirstOrDefault(k => k.Id == r.PackageId && k.Active);
            if (pk is null)
                return "Embalagem não encontrada neste produto.";
            fator = pk.Factor;
            packNote = $"{r.Qty:0.###} × {pk.Name}";
        }
        // For example, a quantity of 3 in a package with factor 12 becomes 36.
        var pares = r.Qty * fator;
        var atual = Balance(p.Id, varId);
        // Entrada/saída aditam; ajuste leva ao saldo contado (mesmo que 0).
        var mov = r.Kind == "entrada" ? pares : r.Kind == "saida" ? -pares : pares - atual;
        // This check uses the converted quantity, so a withdrawal can never take the balance below
        // zero.
        if (r.Kind == "saida" && pares > atual)
            return $"Saldo insuficiente: há {atual:0.###} em estoque.";
        // An adjustment to the current balance gives zero: with balance 10 and a count of 10, mov
        // is 0 and nothing is written.
        if (mov == 0)
            return "O saldo contado é igual ao do sistema: nada a ajustar.";
        var nota = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim();
        // The package text goes before the user's note, as in "3 × Caixa · conferido".
        if (packNote is not null)
            nota = $"{packNote}{(nota is null ? "" : " · " + nota)}";
        // Manual movements carry no unit cost or reference id, and their reference type is
        // "manual".
        Add(p.Id, varId, r.Kind, mov, null, "manual", null, nota, user);
        // Null means success; any returned string is a message to show the user.
        return null;
    }

    /// <summary>Movimentos para a página de Estoque (filtros, paginação).</summary>
    public (List<MovementRow> Rows, int Total) Search(string? q, string? kind, int page, int size)
    {
        var where = new List<string>();
        var args = new List<(string, object?)>();
        if (!string.IsNullOrWhiteSpace(q))
        {
            where.Add("(pr.name LIKE $q COLLATE NOCASE OR pr.reference LIKE $q COLLATE NOCASE OR pr.code LIKE $q)");
            // The term is wrapped in % for a substring match. Only the code column is compared
            // without NOCASE.
            args.Add(("$q", $"%{q.Trim()}%"));
        }
        if (kind is "entrada" or "saida" or "ajuste")
        {
            where.Add("m.kind=$k");
            args.Add(("$k", kind));
        }
        // The count and the listing share this clause and these arguments, so the total matches
        // the filtered rows.
        var w = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
        var total = db.Query<int>("SELECT COUNT(*) FROM stock_movements m JOIN products pr ON pr.id=m.product_id " + w, r => r.GetInt32(0), [.. args]).First();
        // Thanks to the LEFT JOIN and COALESCE, a movement with no matching variant gets an empty
        // label.
        var sql = "SELECT m.id,m.product_id,pr.name,pr.reference,m.variant_id,COALESCE(TRIM(v.color || ' ' || v.size),''),m.kind,m.qty,m.unit_cost,m.ref_type,m.ref_id,m.note,m.user_name,m.at\n"
            + "            FROM stock_movements m JOIN products pr ON pr.id=m.product_id LEFT JOIN product_variants v ON v.id=m.variant_id "
            + w + " ORDER BY m.id DESC LIMIT $lim OFFSET $off";
        // Pages below 1 count as page 1, and the offset is (page − 1) × size: page 3 with size 20
        // skips 40 rows.
        var rows = db.Query(sql, r => new MovementRow(
            r.GetInt64(0), r.GetInt64(1), r.GetString(2), N(r, 3), r.GetInt64(4), r.GetString(5), r.GetString(6),
            Convert.ToDecimal(r.GetDouble(7)), r.IsDBNull(8) ? null : Convert.ToDecimal(r.GetDouble(8)), N(r, 9), r.IsDBNull(10) ? null : r.GetInt64(10),
            N(r, 11), N(r, 12), r.GetString(13)), [.. args, ("$lim", size), ("$off", (Math.Max(page, 1) - 1) * size)]);
        return (rows, total);
    }

    /// <summary>
    /// Returns the text column at index i, or null when it is NULL.
    /// </summary>
    internal static string? N(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
}
