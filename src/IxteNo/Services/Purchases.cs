/*
 * Manages supplier purchase orders: searching and loading them with their items, checking and
 * saving edits, cancelling, and receiving goods. Create and Update do no checks of their own and
 * take the filtered item array that Validate produces. Receive and Cancel need an order loaded by
 * Get, because Search rows carry an empty Items list. Receiving posts stock entries through Stock,
 * adds to received quantities, can reset product cost to a weighted average and can create
 * payables through Finance. Refresh derives status from item quantities, while only Cancel sets
 * cancelado.
 */
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

public class Purchases
{
    private readonly Database _db;
    private readonly Stock _stock;
    private readonly Products _products;
    private readonly Finance _finance;

    /// <summary>
    /// Columns are ordered to match Map's indices. The total is the sum of qty×unit_cost plus
    /// freight: items 2×10 and 3×5 with freight 7 give 42. An order with no items totals just its
    /// freight, through COALESCE.
    /// </summary>
    private const string Sel = """
        SELECT o.id,o.supplier_id,pe.name,o.status,o.expected_date,o.freight,o.notes,o.created_at,
        COALESCE((SELECT SUM(i.qty*i.unit_cost) FROM purchase_items i WHERE i.order_id=o.id),0)+o.freight,(SELECT COUNT(*) FROM purchase_items i WHERE i.order_id=o.id),o.supplier_ref
        FROM purchase_orders o JOIN people pe ON pe.id=o.supplier_id
        """;

    public Purchases(Database db, Stock stock, Products products, Finance finance)
    {
        _db = db; _stock = stock; _products = products; _finance = finance;
    }

    /// <summary>
    /// Gives null for a database NULL, so optional text columns map to nullable strings.
    /// </summary>
    private static string? S(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// Numeric columns are read as double and converted, so stored values carry double precision.
    /// </summary>
    private static decimal M(SqliteDataReader r, int i) => Convert.ToDecimal(r.GetDouble(i));

    /// <summary>
    /// Items is left empty here; Get fills it with a second query.
    /// </summary>
    private static PurchaseRow Map(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), S(r, 4), M(r, 5), S(r, 6), r.GetString(7), M(r, 8), r.GetInt32(9), [], S(r, 10));

    /// <summary>
    /// The text matches supplier name or supplier reference as a case-insensitive substring, or the
    /// order id exactly, with a leading '#' stripped, so "#12" finds order 12. "pendente" widens to
    /// aberto plus parcial. Any other status value applies no filter.
    /// </summary>
    public (List<PurchaseRow> Rows, int Total) Search(string? q, string? status, int page, int size)
    {
        var where = new List<string>();
        var args = new List<(string, object?)>();
        if (!string.IsNullOrWhiteSpace(q))
        { where.Add("(pe.name LIKE $q COLLATE NOCASE OR o.supplier_ref LIKE $q COLLATE NOCASE OR CAST(o.id AS TEXT)=$id)"); args.Add(("$q", "%" + q.Trim() + "%")); args.Add(("$id", q.Trim().TrimStart('#'))); }
        if (status is "aberto" or "parcial" or "recebido" or "cancelado") { where.Add("o.status=$s"); args.Add(("$s", status)); }
        else if (status == "pendente") where.Add("o.status IN ('aberto','parcial')");
        var w = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
        // The count reuses the same WHERE clause, so Total counts every matching order, not just
        // one page. The join stays because the filter can reference pe.name.
        var total = _db.Query("SELECT COUNT(*) FROM purchase_orders o JOIN people pe ON pe.id=o.supplier_id " + w, r => r.GetInt32(0), [.. args]).First();
        // A page below 1 counts as page 1. Page 3 with size 20 gives offset 40.
        var rows = _db.Query(Sel + " " + w + " ORDER BY o.id DESC LIMIT $lim OFFSET $off", Map, [.. args, ("$lim", size), ("$off", (Math.Max(page, 1) - 1) * size)]);
        return (rows, total);
    }

    public PurchaseRow? Get(long id)
    {
        var o = _db.Query(Sel + " WHERE o.id=$i", Map, ("$i", id)).FirstOrDefault();
        if (o is null) return null;
        // The variant label is color and size joined and trimmed. It becomes an empty string when
        // no variant row joins, or when either part is NULL and so nulls the concatenation.
        var items = _db.Query("""
            SELECT i.id,i.product_id,pr.name,pr.reference,i.variant_id,COALESCE(TRIM(v.color || ' ' || v.size),''),i.qty,i.unit_cost,i.received_qty,i.factor,i.pack_name
            FROM purchase_items i JOIN products pr ON pr.id=i.product_id LEFT JOIN product_variants v ON v.id=i.variant_id WHERE i.order_id=$i ORDER BY i.id
            """, r => new PurchaseItemRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), S(r, 3), r.GetInt64(4), r.GetString(5), M(r, 6), M(r, 7), M(r, 8), M(r, 9), S(r, 10)), ("$i", id));
        // Returns a copy of the order row with its items attached.
        return o with { Items = [.. items] };
    }

    /// <summary>
    /// Receipts are the stock movements that Receive tags with 'compra' and this order id, newest
    /// first. Payables come from Finance under the same reference.
    /// </summary>
    public object History(long id) => new
    {
        receipts = _db.Query("""
            SELECT m.at,pr.name,COALESCE(TRIM(v.color || ' ' || v.size),''),m.qty,m.note,m.user_name FROM stock_movements m JOIN products pr ON pr.id=m.product_id
            LEFT JOIN product_variants v ON v.id=m.variant_id WHERE m.ref_type='compra' AND m.ref_id=$i ORDER BY m.id DESC
            """, r => new ReceiptRow(r.GetString(0), r.GetString(1), r.GetString(2), M(r, 3), S(r, 4), S(r, 5)), ("$i", id)),
        payables = _finance.ByRef("compra", id),
    };

    /// <summary>
    /// Returns the first problem as a message, or null when the request passes. A non-null existing
    /// means an edit. The items output keeps only lines with positive quantity, so zero-quantity
    /// lines are dropped rather than rejected, and it stays empty on an early failure.
    /// </summary>
    public string? Validate(PurchaseReq r, PurchaseRow? existing, out PurchaseItemReq[] items)
    {
        items = [];
        // A missing or inactive person yields no row, which rejects the order.
        var supRoles = _db.Query("SELECT roles FROM people WHERE id=$i AND active=1", x => x.GetString(0), ("$i", r.SupplierId)).FirstOrDefault();
        if (supRoles is null) return "Escolha o fornecedor.";
        if (r.Freight < 0) return "O frete não pode ser negativo.";
        if ((r.SupplierRef?.Trim().Length ?? 0) > 40) return "O número do pedido no fornecedor aceita até 40 caracteres.";
        if (!string.IsNullOrWhiteSpace(r.ExpectedDate) && !DateTime.TryParse(r.ExpectedDate, out _)) return "Data prevista inválida.";
        items = [.. (r.Items ?? []).Where(i => i.Qty > 0)];
        if (items.Length == 0) return "Inclua ao menos um item com quantidade.";
        foreach (var i in items)
        {
            var p = _products.Get(i.ProductId);
            if (p is null) return "Há um produto que não existe mais.";
            if (p.HasVariants && !p.Variants.Any(v => v.Id == i.VariantId)) return "Escolha o tamanho/cor de \"" + p.Name + "\".";
            if (i.UnitCost < 0) return "O custo não pode ser negativo.";
            if (i.PackageId is > 0 && (p.Packages is null || !p.Packages.Any(k => k.Id == i.PackageId && k.Active))) return "Embalagem inválida em \"" + p.Name + "\".";
            // Once an item has received goods, its package cannot change. The new package is
            // resolved through Pack and compared with the stored factor and name, because received
            // quantities were already converted to stock units with the old factor.
            if (i.SetPackage && existing is not null && i.Id is long sid)
            {
                var old = existing.Items.FirstOrDefault(e => e.Id == sid);
                if (old is not null && old.Received > 0)
                {
                    var (f, pm) = Pack(i);
                    if ((decimal)f != old.Factor || pm != old.PackName) return $"\"{old.Product} {old.Variant}\" já teve mercadoria recebida: não dá para trocar a embalagem.";
                }
            }
            // On edit, an item's quantity may not fall below what was already received.
            if (existing is not null && i.Id is long iid)
            {
                var old = existing.Items.FirstOrDefault(e => e.Id == iid);
                if (old is not null && i.Qty < old.Received) return $"\"{old.Product} {old.Variant}\" já teve {old.Received:0.###} recebido(s): a quantidade não pode ficar menor.";
            }
        }
        return null;
    }

    /// <summary>
    /// Shared header parameters for the insert and the update. Blank strings become NULL and
    /// freight is stored as a double.
    /// </summary>
    private (string, object?)[] Head(PurchaseReq r) =>
    [
        ("$s", r.SupplierId), ("$d", string.IsNullOrWhiteSpace(r.ExpectedDate) ? null : r.ExpectedDate),
        ("$f", (double)r.Freight), ("$n", string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim()),
        ("$sr", string.IsNullOrWhiteSpace(r.SupplierRef) ? null : r.SupplierRef.Trim()),
    ];

    public long Create(PurchaseReq r, PurchaseItemReq[] items, string user)
    {
        _db.Execute("INSERT INTO purchase_orders(supplier_id,expected_date,freight,notes,supplier_ref,created_by) VALUES($s,$d,$f,$n,$sr,$u)",
            [.. Head(r), ("$u", user)]);
        // Reads the id of the order row just inserted so its items can reference it.
        var id = _db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
        foreach (var i in items) AddItem(id, i);
        return id;
    }

    /// <summary>
    /// Without a package id, or when the package is not found, this yields factor 1 and no name, so
    /// quantities count base units. A package of factor 12 yields (12, its name).
    /// </summary>
    private (double Factor, string? Pack) Pack(PurchaseItemReq i)
    {
        var p = i.PackageId is > 0 ? _products.Get(i.ProductId)?.Packages?.FirstOrDefault(k => k.Id == i.PackageId) : null;
        return p is null ? (1, null) : ((double)p.Factor, p.Name);
    }

    /// <summary>
    /// The factor and package name are copied onto the item, and a missing variant is stored as 0,
    /// the value Get's LEFT JOIN then finds no variant for.
    /// </summary>
    private void AddItem(long order, PurchaseItemReq i)
    {
        var (f, name) = Pack(i);
        _db.Execute("INSERT INTO purchase_items(order_id,product_id,variant_id,qty,unit_cost,factor,pack_name) VALUES($o,$p,$v,$q,$c,$f,$n)",
            ("$o", order), ("$p", i.ProductId), ("$v", i.VariantId ?? 0), ("$q", (double)i.Qty), ("$c", (double)i.UnitCost), ("$f", f), ("$n", name));
    }

    /// <summary>
    /// Request items whose id belongs to this order are updated in place. Any other item, including
    /// one carrying a foreign id, is inserted as new. Factor and package are rewritten only when
    /// SetPackage is set.
    /// </summary>
    public void Update(PurchaseRow cur, PurchaseReq r, PurchaseItemReq[] items)
    {
        _db.Execute("UPDATE purchase_orders SET supplier_id=$s,expected_date=$d,freight=$f,notes=$n,supplier_ref=$sr,updated_at=datetime('now','localtime') WHERE id=$id",
            [.. Head(r), ("$id", cur.Id)]);
        var keep = new HashSet<long>();
        foreach (var i in items)
        {
            if (i.Id is long iid && cur.Items.Any(e => e.Id == iid))
            {
                if (i.SetPackage)
                {
                    var (f, name) = Pack(i);
                    _db.Execute("UPDATE purchase_items SET qty=$q,unit_cost=$c,factor=$f,pack_name=$n WHERE id=$i",
                        ("$q", (double)i.Qty), ("$c", (double)i.UnitCost), ("$f", f), ("$n", name), ("$i", iid));
                }
                else _db.Execute("UPDATE purchase_items SET qty=$q,unit_cost=$c WHERE id=$i", ("$q", (double)i.Qty), ("$c", (double)i.UnitCost), ("$i", iid));
                keep.Add(iid);
            }
            else AddItem(cur.Id, i);
        }
        // Items left out of the request are deleted only if nothing was received. Received items
        // stay on the order.
        foreach (var i in cur.Items.Where(e => !keep.Contains(e.Id) && e.Received == 0))
            _db.Execute("DELETE FROM purchase_items WHERE id=$i", ("$i", i.Id));
        // Changed quantities can change status: lowering an item's quantity to its received amount
        // can make the order recebido.
        Refresh(cur.Id);
    }

    private void Refresh(long id)
    {
        var rows = _db.Query("SELECT qty,received_qty FROM purchase_items WHERE order_id=$i", x => (x.GetDouble(0), x.GetDouble(1)), ("$i", id));
        // For items (10 ordered, 10 received) and (5, 0) the result is parcial. For all fully
        // received it is recebido. An order with no items stays aberto.
        var st = rows.Count > 0 && rows.All(x => x.Item2 >= x.Item1) ? "recebido" : rows.Any(x => x.Item2 > 0) ? "parcial" : "aberto";
        // A cancelled order keeps its status.
        _db.Execute("UPDATE purchase_orders SET status=$s,updated_at=datetime('now','localtime') WHERE id=$i AND status<>'cancelado'", ("$s", st), ("$i", id));
    }

    /// <summary>
    /// Cancelling an already-cancelled order returns null and does nothing. Once any item is
    /// received, cancelling is refused.
    /// </summary>
    public string? Cancel(PurchaseRow o)
    {
        if (o.Status == "cancelado") return null;
        if (o.Items.Any(i => i.Received > 0)) return "Este pedido já teve recebimento. Não dá para cancelar; o que chegou já está no estoque.";
        _db.Execute("UPDATE purchase_orders SET status='cancelado',updated_at=datetime('now','localtime') WHERE id=$i", ("$i", o.Id));
        return null;
    }

    public static decimal AverageCost(decimal stockBefore, decimal? currentCost, decimal units, decimal unitCost)
    {
        // Without prior stock, a prior cost or incoming units, the new unit cost is used as is.
        if (stockBefore <= 0 || currentCost is null or <= 0 || units <= 0) return Math.Round(unitCost, 4);
        // With 10 units at 4 and 5 incoming at 7 this gives (40+35)/15 = 5, rounded to 4 decimals.
        return Math.Round((stockBefore * currentCost.Value + units * unitCost) / (stockBefore + units), 4);
    }

    public string? Receive(PurchaseRow o, ReceiveReq r, string user)
    {
        // Every check runs before the first write, so a rejected request changes nothing.
        if (o.Status is "cancelado" or "recebido") return "Este pedido não aceita mais recebimento.";
        var lines = (r.Lines ?? []).Where(l => l.Qty > 0).ToArray();
        if (lines.Length == 0) return "Informe a quantidade recebida em pelo menos um item.";

        foreach (var l in lines)
        {
            var it = o.Items.FirstOrDefault(i => i.Id == l.ItemId);
            if (it is null) return "Item não pertence a este pedido.";
            // The lines of one item together may receive at most what is still outstanding, so an
            // item can never be over-received.
            if (lines.Where(x => x.ItemId == it.Id).Sum(x => x.Qty) > it.Qty - it.Received) return $"\"{it.Product} {it.Variant}\": só faltam {it.Qty - it.Received:0.###} a receber.";
        }
        if ((r.InvoiceNo?.Trim().Length ?? 0) > 30) return "O número da nota fiscal aceita até 30 caracteres.";
        var nf = string.IsNullOrWhiteSpace(r.InvoiceNo) ? "" : " · NF " + r.InvoiceNo.Trim();
        // Without a schedule, a payable needs a parseable first due date.
        if (r.GeneratePayable && (r.Schedule is not { Length: > 0 }) && !DateTime.TryParse(r.FirstDue, out _)) return "Informe o vencimento da conta a pagar.";

        // Taken before any received quantity changes, so freight is charged only on the first
        // receipt.
        var receivingAll = o.Items.All(i => i.Received == 0);
        if (r.GeneratePayable && r.Schedule is { Length: > 0 })
        {
            if (r.Schedule.Length > 60) return "No máximo 60 parcelas.";
            if (r.Schedule.Any(x => !DateTime.TryParse(x.Due, out _))) return "Informe o vencimento de todas as parcelas.";
            if (r.Schedule.Any(x => x.Amount <= 0)) return "Todas as parcelas precisam ter valor maior que zero.";
            // Line quantities times unit cost, plus freight on a first receipt: 4×12.50 with
            // freight 10 gives 60.00. The schedule must match it within a cent.
            var expected = Math.Round(lines.Sum(l => l.Qty * o.Items.First(i => i.Id == l.ItemId).UnitCost) + (receivingAll ? o.Freight : 0), 2);
            var sum = Math.Round(r.Schedule.Sum(x => x.Amount), 2);
            if (Math.Abs(sum - expected) > 0.009m)
                return $"A soma das parcelas (R$ {sum.ToString("F2").Replace('.', ',')}) precisa ser igual ao valor da conta (R$ {expected.ToString("F2").Replace('.', ',')}).";
        }

        decimal goodsTotal = 0;
        foreach (var l in lines)
        {
            var it = o.Items.First(i => i.Id == l.ItemId);
            goodsTotal += l.Qty * it.UnitCost;
            // Line quantities are in packages, so stock units are quantity times factor, and unit
            // cost is divided by the factor: 3 packages of 12 at 24 each give 36 units at 2.
            var units = l.Qty * it.Factor;
            // Stock is summed across every variant, since cost_price is per product. It is read
            // before this line's movement but after those of earlier lines, so several lines of
            // one product average in turn.
            var before = Convert.ToDecimal(_db.Query("SELECT COALESCE(SUM(qty),0) FROM stock_movements WHERE product_id=$p", x => x.GetDouble(0), ("$p", it.ProductId)).First());
            _stock.Add(it.ProductId, it.VariantId, "entrada", units, it.UnitCost / it.Factor, "compra", o.Id,
                $"Pedido de compra nº {o.Id}{nf}" + (it.PackName is null ? "" : $" ({l.Qty:0.###} × {it.PackName})"), user);
            // The received amount is kept in package units, the same units as qty.
            _db.Execute("UPDATE purchase_items SET received_qty=received_qty+$q WHERE id=$i", ("$q", (double)l.Qty), ("$i", it.Id));

            // Zero-cost items leave the product cost unchanged.
            if (r.UpdateCost && it.UnitCost > 0)
            {
                var cur = _db.Query("SELECT cost_price FROM products WHERE id=$p", x => x.IsDBNull(0) ? (decimal?)null : Convert.ToDecimal(x.GetDouble(0)), ("$p", it.ProductId)).FirstOrDefault();
                _db.Execute("UPDATE products SET cost_price=$c,updated_at=datetime('now','localtime') WHERE id=$p",
                    ("$c", (double)AverageCost(before, cur, units, it.UnitCost / it.Factor)), ("$p", it.ProductId));
            }
        }

        // Runs after all increments so status reflects every line of this receipt.
        Refresh(o.Id);
        if (r.GeneratePayable && receivingAll) goodsTotal += o.Freight;
        // No payable is created when the total is zero.
        if (r.GeneratePayable && goodsTotal > 0)
        {
            // A schedule is passed as given, its sum already checked. Otherwise Finance gets the
            // rounded total, first due date and installment count.
            if (r.Schedule is { Length: > 0 })
                _finance.CreateSchedule("pagar", o.SupplierId, $"Pedido de compra nº {o.Id}{nf}", [.. r.Schedule.Select(x => (x.Amount, x.Due))],
                    refType: "compra", refId: o.Id, user: user);
            else
                _finance.Create("pagar", o.SupplierId, $"Pedido de compra nº {o.Id}{nf}", Math.Round(goodsTotal, 2), r.FirstDue, r.Installments, refType: "compra", refId: o.Id, user: user);
        }
        return null;
    }
}
