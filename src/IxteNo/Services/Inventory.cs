/*
 * Runs a physical stock count from start to finish. Create opens a count, optionally limited to
 * one product group. Count records the quantity and the expected balance per product and variant,
 * with variant 0 meaning a product without variants. Pending lists the items in scope that have
 * not been counted yet. Preview totals the differences, and Finish posts them as stock adjustments
 * through Stock. The inventories and inventory_items tables are the shared state, and every method
 * that changes them first requires the status "aberto".
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

/// <summary>
/// Inventário de estoque: contagem física que sobrepõe o SALDO CALCULADO pelo módulo
/// de estoque. Processo: abre a contagem → <see cref="Count"/> a cada item →
/// <see cref="Finish"/> aplica as diferenças como ajustes em stock_movements
/// (tipo 'ajuste'), de modo que o estoque (Stock) passa a refletir a contagem.
/// </summary>
public class Inventory(Database db, Stock stock, Products products)
{
    /// <summary>
    /// The LEFT JOIN keeps counts without a group, and the subquery adds how many items each count
    /// holds.
    /// </summary>
    const string Sel = "SELECT i.id,i.name,i.group_id,g.name,i.status,i.note,i.created_by,i.created_at,i.closed_at,(SELECT COUNT(*) FROM inventory_items x WHERE x.inventory_id=i.id),i.summary FROM inventories i LEFT JOIN product_groups g ON g.id=i.group_id";

    /// <summary>
    /// Quantities and prices are read as double and converted to decimal, so they carry any
    /// rounding that floating point storage introduced.
    /// </summary>
    static decimal M(SqliteDataReader r, int i) => Convert.ToDecimal(r.GetDouble(i));
    static string? S(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// The column positions must match the SELECT list in Sel.
    /// </summary>
    static InventoryRow Map(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetInt64(2), S(r, 3),
        r.GetString(4), S(r, 5), S(r, 6), r.GetString(7), S(r, 8), r.GetInt32(9), S(r, 10));

    /// <summary>
    /// Returns only the 100 newest counts.
    /// </summary>
    public List<InventoryRow> List() => db.Query(Sel + " ORDER BY i.id DESC LIMIT 100", Map);
    public InventoryRow? Get(long id) => db.Query(Sel + " WHERE i.id=$i", Map, ("$i", id)).FirstOrDefault();

    public string? Create(InventoryReq r, string user, out long id)
    {
        id = 0;
        // A null or non-positive GroupId means the whole catalog, so only a positive id is checked
        // for existence.
        if (r.GroupId is > 0 && db.Query<int>("SELECT 1 FROM product_groups WHERE id=$i", _ => 1, ("$i", r.GroupId)).Count == 0)
            return "Grupo não encontrado.";
        // With no name given, the count is named after the current local date.
        var name = string.IsNullOrWhiteSpace(r.Name) ? "Contagem de " + DateTime.Now.ToString("dd/MM/yyyy") : r.Name!.Trim();
        db.Execute("INSERT INTO inventories(name,group_id,created_by) VALUES($n,$g,$u)", ("$n", name), ("$g", r.GroupId is > 0 ? r.GroupId : null), ("$u", user));
        id = db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
        return null;
    }

    /// <summary>
    /// The difference is counted minus expected: with expected 10, counted 7 and cost 4.50, diff is
    /// -3 and diffValue is -13.50.
    /// </summary>
    static object ItemMap(SqliteDataReader r) => new
    {
        productId = r.GetInt64(0), variantId = r.GetInt64(1), name = r.GetString(2), @ref = S(r, 3), unit = r.GetString(4), variant = r.GetString(5),
        expected = M(r, 6), counted = M(r, 7), balance = M(r, 8), diff = M(r, 7) - M(r, 6), cost = M(r, 9),
        diffValue = Math.Round((M(r, 7) - M(r, 6)) * M(r, 9), 2)
    };

    /// <summary>
    /// `expected` is the balance captured when the item was counted, while the subquery column is
    /// the current balance from stock_movements; the variant join applies only when variant_id is
    /// greater than 0.
    /// </summary>
    const string ItemSel = @"SELECT i.product_id,i.variant_id,p.name,p.reference,p.unit,TRIM(COALESCE(v.color,'')||' '||COALESCE(v.size,'')),i.expected,i.counted,
        COALESCE((SELECT SUM(m.qty) FROM stock_movements m WHERE m.product_id=i.product_id AND m.variant_id=i.variant_id),0),COALESCE(p.cost_price,0)
        FROM inventory_items i JOIN products p ON p.id=i.product_id LEFT JOIN product_variants v ON v.id=i.variant_id AND i.variant_id>0";

    /// <summary>
    /// The most recently counted items come first.
    /// </summary>
    public List<object> Items(long id) => db.Query(ItemSel + " WHERE i.inventory_id=$i ORDER BY i.counted_at DESC, i.id DESC", ItemMap, ("$i", id));

    /// <summary>Itens do escopo (grupo) ainda NÃO contados — a lista que o operador percorre
    /// (cada linha = um produto ou uma variante). Sempre responde com o total
    /// pendente (ignora o limite).</summary>
    public (List<object> Rows, int Total) Pending(InventoryRow inv, string? q, int limit)
    {
        // A product with variants yields one row per active variant and none if it has no active
        // variant; COALESCE(v.id,0) matches the variant 0 that Count stores for products without
        // variants.
        string where = "p.active=1 AND (p.has_variants=0 OR v.id IS NOT NULL) AND NOT EXISTS (SELECT 1 FROM inventory_items i WHERE i.inventory_id=$inv AND i.product_id=p.id AND i.variant_id=COALESCE(v.id,0))";
        var pars = new List<(string, object?)> { ("$inv", inv.Id) };
        if (inv.GroupId is > 0) { where += " AND p.group_id=$g"; pars.Add(("$g", inv.GroupId)); }
        if (!string.IsNullOrWhiteSpace(q)) { where += " AND (p.name LIKE $q COLLATE NOCASE OR p.reference LIKE $q COLLATE NOCASE OR p.code LIKE $q)"; pars.Add(("$q", "%" + q.Trim() + "%")); }
        string from = "FROM products p LEFT JOIN product_variants v ON v.product_id=p.id AND v.active=1 AND p.has_variants=1";
        // The total is counted without LIMIT, so it reports every pending item.
        int total = db.Query<int>("SELECT COUNT(*) " + from + " WHERE " + where, r => r.GetInt32(0), pars.ToArray()).First();
        var rows = db.Query("SELECT p.id,COALESCE(v.id,0),p.name,p.reference,p.unit,TRIM(COALESCE(v.color,'')||' '||COALESCE(v.size,'')),\n                COALESCE((SELECT SUM(m.qty) FROM stock_movements m WHERE m.product_id=p.id AND m.variant_id=COALESCE(v.id,0)),0),COALESCE(p.cost_price,0) " + from + " WHERE " + where + " ORDER BY p.name,v.color,v.size LIMIT $lim",
            r => (object)new { productId = r.GetInt64(0), variantId = r.GetInt64(1), name = r.GetString(2), @ref = S(r, 3), unit = r.GetString(4), variant = r.GetString(5), balance = M(r, 6), cost = M(r, 7) }, pars.Concat([("$lim", limit)]).ToArray());
        return (rows, total);
    }

    /// <summary>Registra a contagem de um item (upsert). Modo "set" = valor absoluto
    /// (sobrescreve a contagem e o saldo de referência); qualquer outro modo soma a
    /// quantidade informada à contagem já registrada.</summary>
    public string? Count(InventoryRow inv, InvCountReq r, out object? row)
    {
        row = null;
        // Counts that are finished or cancelled cannot be changed.
        if (inv.Status != "aberto") return "Esta contagem já foi concluída ou cancelada.";
        var p = products.Get(r.ProductId);
        if (p is null || !p.Active) return "Produto não encontrado ou inativo.";
        // In a group-scoped count, products from other groups are refused.
        if (inv.GroupId is > 0 && p.GroupId != inv.GroupId) return $"“{p.Name}” não é do grupo desta contagem ({inv.Group}).";
        long vid = 0;
        if (p.HasVariants)
        {
            // The variant must be an active one of this product; for a product without variants,
            // any VariantId in the request is ignored and 0 is used.
            if (r.VariantId is not > 0 || !p.Variants.Any(v => v.Id == r.VariantId && v.Active)) return "Informe o tamanho/cor do produto.";
            vid = r.VariantId!.Value;
        }
        // "set" = absoluto; qualquer outro modo = soma à contagem anterior.
        var mode = r.Mode == "set" ? "set" : "add";
        // "set" accepts 0 to record an empty shelf, while "add" needs a positive quantity.
        if (r.Qty < 0 || (mode == "add" && r.Qty == 0)) return "Informe uma quantidade válida.";
        // o saldo de referência é "como estava" no momento da contagem.
        var exp = db.Query("SELECT counted FROM inventory_items WHERE inventory_id=$i AND product_id=$p AND variant_id=$v",
            x => M(x, 0), ("$i", inv.Id), ("$p", p.Id), ("$v", vid)).Cast<decimal?>().FirstOrDefault();
        var balance = stock.Balance(p.Id, vid);
        // The first count of an item inserts it in either mode, with expected set to the current
        // balance. A later "add" keeps that expected value, while "set" refreshes it. For example,
        // a first count of 4 with a balance of 10, followed by an add of 3, leaves counted at 7
        // and expected at 10, so diff is -3.
        if (exp is null)
            db.Execute("INSERT INTO inventory_items(inventory_id,product_id,variant_id,counted,expected) VALUES($i,$p,$v,$c,$e)",
                ("$i", inv.Id), ("$p", p.Id), ("$v", vid), ("$c", (double)r.Qty), ("$e", (double)balance));
        else if (mode == "add")
            db.Execute("UPDATE inventory_items SET counted=counted+$c,counted_at=datetime('now','localtime') WHERE inventory_id=$i AND product_id=$p AND variant_id=$v",
                ("$c", (double)r.Qty), ("$i", inv.Id), ("$p", p.Id), ("$v", vid));
        else
            db.Execute("UPDATE inventory_items SET counted=$c,expected=$e,counted_at=datetime('now','localtime') WHERE inventory_id=$i AND product_id=$p AND variant_id=$v",
                ("$c", (double)r.Qty), ("$e", (double)balance), ("$i", inv.Id), ("$p", p.Id), ("$v", vid));
        // Reads the row back so the caller gets the updated totals and the current balance.
        row = db.Query(ItemSel + " WHERE i.inventory_id=$i AND i.product_id=$p AND i.variant_id=$v", ItemMap, ("$i", inv.Id), ("$p", p.Id), ("$v", vid)).First();
        return null;
    }

    public string? Remove(InventoryRow inv, long productId, long variantId)
    {
        if (inv.Status != "aberto") return "Esta contagem já foi concluída ou cancelada.";
        // Deleting an item puts it back on the Pending list; deleting an item that was never
        // counted does nothing.
        db.Execute("DELETE FROM inventory_items WHERE inventory_id=$i AND product_id=$p AND variant_id=$v", ("$i", inv.Id), ("$p", productId), ("$v", variantId));
        return null;
    }

    public string? Cancel(InventoryRow inv)
    {
        if (inv.Status != "aberto") return "Esta contagem já foi concluída ou cancelada.";
        // Cancelling changes only the status and posts no stock movements.
        db.Execute("UPDATE inventories SET status='cancelado',closed_at=datetime('now','localtime') WHERE id=$i", ("$i", inv.Id));
        return null;
    }

    /// <summary>Prévia da conclusão: quantos itens viram ajuste e o valor das diferenças.</summary>
    public object Preview(InventoryRow inv, bool zero)
    {
        // The items are anonymous objects, so `dynamic` is used to read their fields.
        var items = Items(inv.Id).Select(o => (dynamic)o).ToList();
        decimal entraQ = 0, entraV = 0, saiQ = 0, saiV = 0;
        int linhas = 0;
        foreach (dynamic it in items)
        {
            decimal d = it.diff; decimal c = it.cost;
            // Positive differences add to the incoming totals and negative ones to the outgoing
            // totals; items with no difference count in `itens` but not in `comDiferenca`.
            if (d > 0) { entraQ += d; entraV += d * c; linhas++; }
            else if (d < 0) { saiQ += -d; saiV += -d * c; linhas++; }
        }
        int zeros = 0; decimal zerosV = 0;
        // The limit of 100000 is used to fetch the pending items, and their balance times cost
        // gives the value that zeroing would remove.
        if (zero) foreach (dynamic it in Pending(inv, null, 100000).Rows)
        {
            decimal b = it.balance; decimal c = it.cost;
            if (b != 0) { zeros++; zerosV += b * c; }
        }
        return new { itens = items.Count, comDiferenca = linhas, entraQ, entraValor = Math.Round(entraV, 2), saiQ, saiValor = Math.Round(saiV, 2), zeramento = zeros, zeramentoValor = Math.Round(zerosV, 2) };
    }

    /// <summary>Conclui o inventário: aplica as diferenças como ajustes (signed)
    /// e, se pedido, zera o saldo dos itens NÃO contados
    /// (um ajuste "-saldo" na conta de movimentos).</summary>
    public string? Finish(InventoryRow inv, bool zero, string user)
    {
        if (inv.Status != "aberto") return "Esta contagem já foi concluída ou cancelada.";
        // The summary is taken before any movement is posted, so zeroing still shows the balances
        // as they were.
        var resumo = JsonSerializer.Serialize(Preview(inv, zero));
        foreach (dynamic it in Items(inv.Id).Select(o => (dynamic)o))
        {
            decimal diff = it.diff;
            // Items whose count matches the expected balance produce no movement.
            if (diff == 0) continue;
            // Posts the signed difference, measured against the saved expected balance rather than
            // the current one.
            stock.Add((long)it.productId, (long)it.variantId, "ajuste", diff, null, "inventario", inv.Id,
                $"Inventário nº {inv.Id}: contado {(decimal)it.counted:0.###}, sistema {(decimal)it.expected:0.###}", user);
        }
        if (zero)
            foreach (dynamic it in Pending(inv, null, 100000).Rows)
            {
                // Posting -balance brings the item to zero: a balance of 3 posts -3, and a balance
                // of -2 posts +2.
                decimal bal = it.balance;
                if (bal != 0) stock.Add((long)it.productId, (long)it.variantId, "ajuste", -bal, null, "inventario", inv.Id, $"Inventário nº {inv.Id}: item não contado, zerado", user);
            }
        // The count closes with the summary JSON from Preview saved alongside it.
        db.Execute("UPDATE inventories SET status='concluido',closed_at=datetime('now','localtime'),summary=$s WHERE id=$i", ("$s", resumo), ("$i", inv.Id));
        return null;
    }
}
