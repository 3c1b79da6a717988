using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

/// <summary>
/// Relatórios de vendas, comissões, estoque e sugestão de compra. Com <c>limited</c> (usuário sem
/// acesso ao Financeiro), custo, margem e valor do estoque ficam de fora.
/// </summary>
public class Reports(Database db)
{
    /// <summary>Dias de vendas usados para a média diária da sugestão de compra.</summary>
    public const int LookBackDays = 60;

    /// <summary>
    /// Vendido (na unidade do produto) nas vendas concluídas de hoje e dos N − 1 dias anteriores ($d = "-N days"),
    /// menos o que voltou dessas vendas.
    /// </summary>
    private const string Sold = """
        COALESCE((SELECT SUM((i.qty-COALESCE((SELECT SUM(ri.qty) FROM sale_return_items ri WHERE ri.sale_item_id=i.id),0))*i.factor)
                  FROM sale_items i JOIN sales s ON s.id=i.sale_id
                  WHERE i.product_id=p.id AND s.status='concluida' AND date(s.created_at)>date('now','localtime',$d)),0)
        """;

    /// <summary>
    /// NULL reads as 0, so sums over no rows and empty cost or minimum columns count as zero.
    /// </summary>
    private static decimal M(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetDouble(i));

    /// <summary>Período: datas inválidas ou ausentes viram o mês corrente (do dia 1 até hoje).</summary>
    private static (string From, string To) Period(string? from, string? to)
    {
        var today = DateTime.Today;
        // Unparseable or missing dates fall back to the first of the month and today. There is no
        // check that from ≤ to; reversed dates make BETWEEN match nothing.
        var f = DateTime.TryParse(from, out var x) ? x : new DateTime(today.Year, today.Month, 1);
        var t = DateTime.TryParse(to, out var y) ? y : today;
        // The yyyy-MM-dd strings compare correctly against SQLite date(...) in BETWEEN.
        return (f.ToString("yyyy-MM-dd"), t.ToString("yyyy-MM-dd"));
    }

    /// <summary>
    /// Comissão por vendedor: base = itens das vendas concluídas já com o desconto da venda
    /// rateado; comissão = base × % gravado no item. Devoluções do período abatem base e comissão.
    /// </summary>
    public object Commissions(string? from, string? to)
    {
        var (f, t) = Period(from, to);
        // total/subtotal spreads the sale discount over its items: subtotal 200 with total 180
        // scales each item by 0.9. A subtotal of 0 leaves items unscaled.
        var sold = db.Query("""
            SELECT COALESCE(s.seller,s.created_by,''),COUNT(DISTINCT s.id),
                   SUM(i.qty*i.unit_price*CASE WHEN s.subtotal>0 THEN s.total/s.subtotal ELSE 1 END),
                   SUM(i.qty*i.unit_price*CASE WHEN s.subtotal>0 THEN s.total/s.subtotal ELSE 1 END*COALESCE(i.commission_pct,0)/100)
            FROM sales s JOIN sale_items i ON i.sale_id=s.id
            WHERE s.status='concluida' AND date(s.created_at) BETWEEN $f AND $t GROUP BY 1
            """, r => (Seller: r.GetString(0), Count: r.GetInt32(1), Base: M(r, 2), Commission: M(r, 3)), ("$f", f), ("$t", t));
        // Returns are filtered by the return date, not the sale date, so a return in this period
        // reduces the base of a sale from an earlier one. They are attributed to that sale's
        // seller.
        var back = db.Query("""
            SELECT COALESCE(s.seller,s.created_by,''),SUM(ri.amount),SUM(ri.amount*COALESCE(i.commission_pct,0)/100)
            FROM sale_returns rt JOIN sale_return_items ri ON ri.return_id=rt.id JOIN sale_items i ON i.id=ri.sale_item_id JOIN sales s ON s.id=rt.sale_id
            WHERE date(rt.created_at) BETWEEN $f AND $t GROUP BY 1
            """, r => (Seller: r.GetString(0), Base: M(r, 1), Commission: M(r, 2)), ("$f", f), ("$t", t));
        // Names are looked up ignoring case. Two usernames differing only in case make
        // ToDictionary throw.
        var names = db.Query("SELECT username,name FROM users", r => (r.GetString(0), r.GetString(1)))
            .ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);
        // The union keeps sellers who only have returns in the period. Their sales count is 0 and
        // their base is negative.
        var rows = sold.Select(x => x.Seller).Union(back.Select(x => x.Seller)).Select(seller =>
        {
            // A missing seller yields the default tuple with zero count, base and commission.
            var s = sold.FirstOrDefault(x => x.Seller == seller);
            var b = back.FirstOrDefault(x => x.Seller == seller);
            return new
            {
                seller, name = names.GetValueOrDefault(seller, seller), sales = s.Count,
                @base = Math.Round(s.Base - b.Base, 2), returns = Math.Round(b.Base, 2),
                commission = Math.Round(s.Commission - b.Commission, 2),
            };
        }).OrderByDescending(x => x.commission).ToList();
        // The total adds up the already-rounded commissions, so it matches the sum of the rows
        // shown.
        return new { from = f, to = t, rows, total = rows.Sum(x => x.commission) };
    }

    /// <summary>Totais das vendas do período e uma linha por dia.</summary>
    public object Sales(string? from, string? to, bool limited)
    {
        var (f, t) = Period(from, to);
        // Cost uses the unit_cost recorded on the item; a NULL cost counts as 0.
        const string Cost = "COALESCE((SELECT SUM(i.qty*COALESCE(i.unit_cost,0)) FROM sale_items i WHERE i.sale_id=s.id),0)";
        var days = db.Query($"""
            SELECT date(s.created_at),COUNT(*),SUM(s.subtotal),SUM(s.discount),SUM(s.total),SUM({Cost})
            FROM sales s WHERE s.status='concluida' AND date(s.created_at) BETWEEN $f AND $t GROUP BY 1 ORDER BY 1
            """, r => (Day: r.GetString(0), Count: r.GetInt32(1), Gross: M(r, 2), Discount: M(r, 3), Net: M(r, 4), Cost: M(r, 5)), ("$f", f), ("$t", t));
        var cancelled = db.Query("SELECT COUNT(*) FROM sales WHERE status='cancelada' AND date(created_at) BETWEEN $f AND $t", r => r.GetInt32(0), ("$f", f), ("$t", t)).First();
        var returns = db.Query("SELECT COALESCE(SUM(total),0) FROM sale_returns WHERE date(created_at) BETWEEN $f AND $t", r => M(r, 0), ("$f", f), ("$t", t)).First();
        // net does not subtract returns; they are reported separately, and margin is net − cost.
        decimal net = days.Sum(d => d.Net), cost = days.Sum(d => d.Cost);
        return new
        {
            from = f, to = t,
            count = days.Sum(d => d.Count), gross = days.Sum(d => d.Gross), discount = days.Sum(d => d.Discount), net,
            cancelled, returns,
            cost = limited ? (decimal?)null : cost,
            margin = limited ? (decimal?)null : net - cost,
            days = days.Select(d => new { day = d.Day, count = d.Count, net = d.Net, cost = limited ? (decimal?)null : d.Cost }),
        };
    }

    /// <summary>Uma linha por produto ativo: saldo, mínimo, vendido nos últimos <paramref name="days"/> dias.</summary>
    public object Stock(int days, bool limited)
    {
        // At least 1 day. "-N days" combined with the strict > in Sold covers today and the N − 1
        // days before it.
        days = Math.Max(days, 1);
        var rows = db.Query($"""
            SELECT p.id,p.name,p.reference,g.name,p.unit,
                   COALESCE((SELECT SUM(m.qty) FROM stock_movements m WHERE m.product_id=p.id),0),
                   p.min_stock,
                   {Sold},
                   p.cost_price
            FROM products p LEFT JOIN product_groups g ON g.id=p.group_id WHERE p.active=1 ORDER BY p.name COLLATE NOCASE
            """, r =>
            {
                var balance = M(r, 5); var min = r.IsDBNull(6) ? (decimal?)null : M(r, 6); var cost = r.IsDBNull(8) ? (decimal?)null : M(r, 8);
                // below needs a minimum above 0. A product with no cost contributes 0 to value.
                return new
                {
                    id = r.GetInt64(0), name = r.GetString(1), reference = r.IsDBNull(2) ? null : r.GetString(2),
                    group = r.IsDBNull(3) ? null : r.GetString(3), unit = r.IsDBNull(4) ? null : r.GetString(4),
                    balance, min, sold = M(r, 7), below = min is > 0 && balance < min,
                    cost = limited ? null : cost,
                    value = limited ? null : (decimal?)Math.Round(balance * (cost ?? 0), 2),
                };
            }, ("$d", $"-{days} days"));
        return new
        {
            days, rows, products = rows.Count, below = rows.Count(x => x.below),
            value = limited ? (decimal?)null : rows.Sum(x => x.value ?? 0),
        };
    }

    /// <summary>
    /// Sugestão de compra: o que cobre <paramref name="cover"/> + <paramref name="lead"/> dias de
    /// venda (média dos últimos <see cref="LookBackDays"/> dias) mais o mínimo, menos o saldo e o
    /// que já está pedido. Só vêm os produtos com algo a comprar.
    /// </summary>
    public List<SugRow> Suggestions(int cover, int lead)
    {
        // Negative cover or lead counts as 0 days.
        cover = Math.Max(cover, 0); lead = Math.Max(lead, 0);
        // Cost is the latest non-cancelled purchase cost per product unit (unit_cost / factor),
        // otherwise cost_price. A missing cost_price reads as 0.
        var list = db.Query($"""
            SELECT p.id,p.name,COALESCE(p.reference,''),p.unit,p.has_variants,COALESCE(p.min_stock,0),
                   COALESCE((SELECT SUM(m.qty) FROM stock_movements m WHERE m.product_id=p.id),0),
                   COALESCE((SELECT SUM((i.qty-i.received_qty)*i.factor) FROM purchase_items i JOIN purchase_orders o ON o.id=i.order_id
                             WHERE i.product_id=p.id AND o.status IN ('aberto','parcial') AND i.qty>i.received_qty),0),
                   {Sold},
                   (SELECT i.unit_cost/i.factor FROM purchase_items i JOIN purchase_orders o ON o.id=i.order_id
                     WHERE i.product_id=p.id AND o.status<>'cancelado' ORDER BY o.id DESC,i.id DESC LIMIT 1),
                   p.cost_price,
                   (SELECT o.supplier_id FROM purchase_items i JOIN purchase_orders o ON o.id=i.order_id
                     WHERE i.product_id=p.id AND o.status<>'cancelado' ORDER BY o.id DESC LIMIT 1)
            FROM products p WHERE p.active=1 ORDER BY p.name COLLATE NOCASE
            """, r => (Id: r.GetInt64(0), Name: r.GetString(1), Ref: r.GetString(2), Unit: r.IsDBNull(3) ? "UN" : r.GetString(3),
                Variants: r.GetInt32(4) == 1, Min: M(r, 5), Balance: M(r, 6), OnOrder: M(r, 7), Sold: M(r, 8),
                Cost: r.IsDBNull(9) ? M(r, 10) : M(r, 9), SupplierId: r.IsDBNull(11) ? (long?)null : r.GetInt64(11)),
            ("$d", $"-{LookBackDays} days"));
        // Supplier names come from people; an unknown id shows as an empty name.
        var suppliers = db.Query("SELECT id,name FROM people", r => (r.GetInt64(0), r.GetString(1))).ToDictionary(x => x.Item1, x => x.Item2);
        var rows = new List<SugRow>();
        foreach (var p in list)
        {
            // Example: 120 sold in 60 days gives a daily average of 2.0000.
            var daily = Math.Round(p.Sold / LookBackDays, 4);
            // Example: 120 sold, cover 15 and lead 5 gives 120 × 20 / 60 = 40, plus min 10, minus
            // balance 25, minus on order 5 = 20. Fractions round up.
            var need = Math.Ceiling(p.Sold * (cover + lead) / LookBackDays + p.Min - p.Balance - p.OnOrder);
            if (need <= 0) continue;
            // A negative balance counts as 0, giving 0 days left. With no sales, daysLeft is null.
            decimal? daysLeft = daily > 0 ? Math.Round(Math.Max(p.Balance, 0) / daily, 1) : null;
            // Being below the minimum takes priority in the message over days of cover.
            var reason = p.Balance < p.Min ? "Abaixo do mínimo."
                : daily > 0 ? $"O saldo cobre {daysLeft:0.#} dia(s) de venda; a meta é {cover + lead}."
                : "Repor o estoque mínimo.";
            rows.Add(new SugRow(p.Id, p.Name, p.Ref, p.Unit, p.Balance, p.OnOrder, p.Min, daily, daysLeft, need,
                Math.Round(p.Cost, 2), p.SupplierId, p.SupplierId is { } s ? suppliers.GetValueOrDefault(s, "") : "", reason, p.Variants));
        }
        return rows;
    }
}
