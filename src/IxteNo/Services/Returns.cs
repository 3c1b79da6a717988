/*
 * Records the return of items from a completed sale and settles the refund. Each requested
 * quantity is checked against what was sold minus earlier returns. The return and its items are
 * then saved and the goods go back into stock. Money is settled in one of three ways: a paid
 * outgoing entry on a cash method's account, a cut to the sale's open card or fiado receivables,
 * or nothing at all in exchange mode. Refund amounts use the sale's total/subtotal ratio, so a
 * head discount is shared by the returned units.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

public class Returns
{
    private readonly Database _db;
    private readonly Stock _stock;
    private readonly Finance _finance;
    private readonly PayMethods _payMethods;
    /// <summary>
    /// Reads the column as a double and converts it to decimal, so values carry double precision
    /// before becoming money.
    /// </summary>
    private static decimal M(SqliteDataReader r, int i) => Convert.ToDecimal(r.GetDouble(i));

    public Returns(Database db, Stock stock, Finance finance, PayMethods payMethods)
    {
        _db = db;
        _stock = stock;
        _finance = finance;
        _payMethods = payMethods;
    }

    /// <summary>
    /// The cast to a nullable tuple makes FirstOrDefault yield null when no sale has this id,
    /// rather than a default tuple.
    /// </summary>
    private (decimal subtotal, decimal total, string status, long? customerId)? SaleHead(long id)
        => _db.Query("SELECT subtotal,total,status,customer_id FROM sales WHERE id=$i",
                r => (M(r, 0), M(r, 1), r.GetString(2), r.IsDBNull(3) ? (long?)null : r.GetInt64(3)),
                ("$i", id)).Select(x => ((decimal, decimal, string, long?)?)x).FirstOrDefault();

    /// <summary>
    /// Card mode takes card receivables only (those with a machine). Otherwise it takes the other
    /// receivables (fiado). In both cases the entry must still be open.
    /// </summary>
    private List<FinRow> Open(long saleId, bool card)
        => _finance.ByRef("venda", saleId).Where(f => f.Kind == "receber"
            && (f.MachineId != null) == card && f.Status == "aberto").ToList();

    public object? Info(long saleId)
    {
        var h = SaleHead(saleId);
        if (h is null) return null;
        var (sub, total, status, _) = h.Value;
        // Example: subtotal 200 and total 180 give ratio 0.9, so a unit priced 50 refunds 45.00. A
        // zero subtotal skips the division and uses 1.
        var ratio = sub > 0 ? total / sub : 1m;                 // a head discount is spread pro-rata
        // For each line, the already-returned sum covers every earlier return, so Remaining is
        // what can still be given back.
        var lines = _db.Query("SELECT i.id,pr.name,COALESCE(TRIM(v.color || ' ' || v.size),''),i.pack_name,i.qty,i.unit_price,COALESCE((SELECT SUM(ri.qty) FROM sale_return_items ri WHERE ri.sale_item_id=i.id),0)\n            FROM sale_items i JOIN products pr ON pr.id=i.product_id LEFT JOIN product_variants v ON v.id=i.variant_id WHERE i.sale_id=$s ORDER BY i.id",
            r =>
            {
                var sold = M(r, 4); var back = M(r, 6);
                return new ReturnLine(r.GetInt64(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3),
                    sold, back, sold - back, M(r, 5), Math.Round(M(r, 5) * ratio, 2));
            }, ("$s", saleId));
        var returns = _db.Query("SELECT r.id,r.created_at,r.created_by,r.total,r.reason,r.mode,(SELECT pm.name FROM pay_methods pm WHERE pm.id=r.method_id),r.exchange_sale_id FROM sale_returns r WHERE r.sale_id=$s ORDER BY r.id DESC",
            r => new {
                id = r.GetInt64(0), at = r.GetString(1), by = r.IsDBNull(2) ? null : r.GetString(2),
                total = M(r, 3), reason = r.IsDBNull(4) ? null : r.GetString(4), mode = r.GetString(5),
                method = r.IsDBNull(6) ? null : r.GetString(6), exchange = r.IsDBNull(7) ? (long?)null : r.GetInt64(7),
                items = _db.Query("SELECT pr.name || CASE WHEN TRIM(COALESCE(v.color,'') || ' ' || COALESCE(v.size,''))<>'' THEN ' · ' || TRIM(v.color || ' ' || v.size) ELSE '' END, ri.qty, ri.amount FROM sale_return_items ri JOIN sale_items i ON i.id=ri.sale_item_id JOIN products pr ON pr.id=i.product_id LEFT JOIN product_variants v ON v.id=i.variant_id WHERE ri.return_id=$r",
                    x => new { product = x.GetString(0), qty = M(x, 1), amount = M(x, 2) }, ("$r", r.GetInt64(0)))
            }, ("$s", saleId));
        // openCard and openCash are the same sums CreateEx checks a card or fiado refund against.
        return new
        {
            status, ratio, lines,
            openCard = Open(saleId, true).Sum(f => f.Amount), openCash = Open(saleId, false).Sum(f => f.Amount),
            returns, canExchange = status == "concluida" && lines.Any(l => l.Remaining > 0)
        };
    }

    /// <summary>
    /// A "troca" from the caller is treated as "metodo", which needs a cash method. Exchange mode
    /// is only reached through CreateEx with internalExchange.
    /// </summary>
    public string? Create(long saleId, ReturnReq r, string user, out long id)
        => CreateEx(saleId, r with { Mode = r.Mode == "troca" ? "metodo" : r.Mode }, user, false, false, out id, out _);

    /// <param name="dry">Validate only — don't save.</param>
    public string? CreateEx(long saleId, ReturnReq r, string user, bool dry, bool internalExchange,
        out long id, out decimal amountOut)
    {
        // Both outputs are cleared first, so every early error return leaves id 0 and amountOut 0.
        id = 0; amountOut = 0;
        var h = SaleHead(saleId);
        if (h is null) return "Venda não encontrada.";
        if (h.Value.status != "concluida") return "Só dá para devolver itens de uma venda concluída.";
        var ratio = h.Value.subtotal > 0 ? h.Value.total / h.Value.subtotal : 1m;
        // A null Items list counts as empty, and lines with zero or negative quantity are dropped.
        var items = (r.Items ?? Array.Empty<ReturnItemReq>()).Where(x => x.Qty > 0).ToList();
        if (items.Count == 0) return "Informe a quantidade a devolver de pelo menos um item.";
        // Duplicates are refused because each line is checked on its own against the remaining
        // quantity, so two lines for one item could together exceed it.
        if (items.GroupBy(x => x.SaleItemId).Any(g => g.Count() > 1)) return "Item repetido na devolução.";

        // Each row must exist on this sale and stay within what's left to give back.
        var plan = new List<(long saleItemId, long productId, long variantId, decimal qty, decimal factor, decimal amount, decimal unitCost)>();
        foreach (var it in items)
        {
            var row = _db.Query("SELECT i.id,i.product_id,i.variant_id,i.qty,i.factor,i.unit_price,COALESCE(i.unit_cost,0),pr.name,COALESCE((SELECT SUM(ri.qty) FROM sale_return_items ri WHERE ri.sale_item_id=i.id),0)\n                FROM sale_items i JOIN products pr ON pr.id=i.product_id WHERE i.id=$i AND i.sale_id=$s",
                x => (x.GetInt64(0), x.GetInt64(1), x.GetInt64(2), M(x, 3), M(x, 4), M(x, 5), M(x, 6), x.GetString(7), M(x, 8)),
                ("$i", it.SaleItemId), ("$s", saleId)).FirstOrDefault();
            // A null name means FirstOrDefault returned the default tuple, so no item with this id
            // exists on this sale.
            if (row.Item8 is null) return "Há um item que não pertence a esta venda.";
            // The 0.0001 tolerance absorbs double rounding. Example: sold 3 and returned 1 allows
            // up to 2.0001.
            if (it.Qty > row.Item4 - row.Item9 + 0.0001m) return $"\"{row.Item8}\": só dá para devolver {row.Item4 - row.Item9:0.###} (vendido {row.Item4:0.###}, já devolvido {row.Item9:0.###}).";
            // Each line is rounded on its own. Example: qty 2, price 50 and ratio 0.9 give 90.00.
            plan.Add((row.Item1, row.Item2, row.Item3, it.Qty, row.Item5, Math.Round(it.Qty * row.Item6 * ratio, 2), row.Item7));
        }
        var total = plan.Sum(x => x.amount);
        amountOut = total;
        // The local date is used for both the closed-day check and the dates of the finance entry.
        var day = DateTime.Now.ToString("yyyy-MM-dd");
        // Any other mode, including null, falls back to a money refund.
        var mode = internalExchange ? "troca" : (r.Mode is "cartao" or "fiado" ? r.Mode : "metodo");
        PayMethodRow? method = null;
        var opens = new List<FinRow>();
        if (mode == "metodo")
        {
            method = r.MethodId is > 0 ? _payMethods.Get(r.MethodId.Value) : null;
            // The method must be active, have a cash kind and point to an account, since the
            // refund is booked there as paid.
            if (method is null || !method.Active || !CashKinds.Contains(method.Kind) || method.AccountId is not > 0)
                return "Escolha como devolver o dinheiro: dinheiro, Pix ou transferência.";
            var acc = _finance.Account(method.AccountId.Value);
            if (acc is null || !acc.Active) return "A conta desta forma de devolução está inativa.";
            // A refund is refused on a day that is already closed for that account.
            if (_finance.ClosedDay(method.AccountId, day)) return _finance.ClosedMsg(method.AccountId, day);
        }
        else if (mode != "troca")
        {
            opens = Open(saleId, mode == "cartao");
            var owed = opens.Sum(f => f.Amount);
            // Only instalments still open can be reduced. A return larger than
            // their sum, beyond half a cent of tolerance, is refused.
            if (total > owed + 0.005m) return mode == "cartao"
                ? $"As parcelas de cartão ainda em aberto somam {owed:0.00}, menos que o valor a devolver ({total:0.00}). O que já foi conciliado precisa ser devolvido em dinheiro ou Pix."
                : $"O fiado em aberto desta venda soma {owed:0.00}, menos que o valor a devolver ({total:0.00}). O que o cliente já pagou precisa ser devolvido em dinheiro ou Pix.";
        }
        // A dry run stops after all checks, with amountOut already set so the caller can see the
        // refund value.
        if (dry) return null;
        _db.Execute("INSERT INTO sale_returns(sale_id,total,reason,mode,method_id,created_by) VALUES($s,$t,$r,$m,$p,$u)",
            ("$s", saleId), ("$t", (double)total), ("$r", string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason.Trim()),
            ("$m", mode), ("$p", method?.Id), ("$u", user));
        // The new return id links the items, the stock moves, the finance entry and the
        // cancellation notes.
        id = _db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
        foreach (var it in plan)
        {
            _db.Execute("INSERT INTO sale_return_items(return_id,sale_item_id,qty,amount) VALUES($r,$i,$q,$a)",
                ("$r", id), ("$i", it.saleItemId), ("$q", (double)it.qty), ("$a", (double)it.amount));
            // Stock goes back in base units with cost per base unit. Example: 2 packs with factor
            // 12 add 24 units, and a unit cost of 60 becomes 5. A factor of 0 leaves the cost
            // null.
            _stock.Add(it.productId, it.variantId, "entrada", it.qty * it.factor,
                it.factor > 0 ? it.unitCost / it.factor : null, "devolucao", id, $"Devolução da venda nº {saleId}", user);
        }
        if (mode == "metodo")
        {
            // Books an outgoing entry already paid today, addressed to the sale's customer, with
            // its category looked up by sys='devolucao'.
            _db.Execute("INSERT INTO fin_entries(kind,person_id,description,amount,due_date,status,paid_at,paid_amount,method,account_id,ref_type,ref_id,created_by,category_id)\n                VALUES('pagar',$p,$d,$a,$t,'pago',$t,$a,$m,$ac,'devolucao',$i,$u,(SELECT id FROM fin_categories WHERE sys='devolucao'))",
                ("$p", h.Value.customerId), ("$d", $"Devolução da venda nº {saleId}"), ("$a", (double)total),
                ("$t", day), ("$m", method!.Kind), ("$ac", method.AccountId), ("$i", id), ("$u", user));
        }
        else if (mode != "troca")
        {
            // Cartão/fiado: open entries — amount down (the fee estimate scales with them);
            // fully returned → cancelado.
            var left = total;
            // The latest due date is cut first. Example: two open entries of 100 and a return of
            // 150 cancel the later one and cut the earlier one to 50.
            foreach (var o in opens.OrderByDescending(f => f.DueDate).ThenByDescending(f => f.Id))
            {
                // Stops once less than half a cent remains to be absorbed.
                if (left <= 0.004m) break;
                var cut = Math.Min(o.Amount, left); var still = Math.Round(o.Amount - cut, 2); left -= cut;
                // An entry left at under half a cent is cancelled, and the return number is
                // appended to its note.
                if (still < 0.005m)
                    _db.Execute("UPDATE fin_entries SET status='cancelado',note=COALESCE(note||' · ','') || $n WHERE id=$i",
                        ("$n", $"abatida pela devolução nº {id}"), ("$i", o.Id));
                else
                    _db.Execute("UPDATE fin_entries SET amount=$a,fee_estimate=CASE WHEN fee_estimate IS NULL THEN NULL ELSE ROUND(fee_estimate*$a/$o,2) END WHERE id=$i",
                        ("$a", (double)still), ("$o", (double)o.Amount), ("$i", o.Id));
            }
        }
        return null;
    }

    /// <summary>
    /// Payment method kinds accepted for a money refund.
    /// </summary>
    public static readonly string[] CashKinds = ["dinheiro", "pix", "transferencia"];

    /// <summary>
    /// Only tests whether at least one return exists for the sale.
    /// </summary>
    public bool HasReturns(long saleId) => _db.Query("SELECT 1 FROM sale_returns WHERE sale_id=$i LIMIT 1", _ => 1, ("$i", saleId)).Count > 0;
}
