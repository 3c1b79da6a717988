/*
 * Builds a managerial monthly income statement from SQLite data: completed sales, returns, card
 * fees, other receivables and operating payables. Month runs aggregate queries for one calendar
 * month and combines them into a DreMonth, with gross profit, net result and margins. Sum folds
 * several months into a single totals row and merges their category lines by name. MonthProjection
 * scales the current month's partial figures to a full month. Year calls Month for every month of
 * the chosen year and the year before, totals each year, and adds a forecast only for today's
 * year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

// ─────────────────────────────────────────────────────────
//  DRE GERENCIAL
//  Resultado = vendas líquidas − custo das mercadorias (CMV, latente no
//  custo do lote) − taxas de cartão − devoluções.  Agregado por mês.
//  Evento = momento econômico: venda no dia, taxa no dia,
//  devolução no dia.  (Regime de pagamento decide caixa, não lucro.)
// ─────────────────────────────────────────────────────────

public class Dre
{
    private readonly Database _db;
    public Dre(Database db) => _db = db;

    /// <summary>
    /// Reads the first column of the first row as a double and converts it to decimal; the queries
    /// wrap their sums in COALESCE(...,0), so an empty set still returns 0.
    /// </summary>
    private decimal Q(string sql, params (string, object?)[] p) =>
        Convert.ToDecimal(_db.Query(sql, r => r.GetDouble(0), p).First());

    public DreMonth Month(string month)
    {
        // Expects "yyyy-MM", so "2024-03" becomes 1 March 2024; anything unparsable silently falls
        // back to the current month.
        DateTime first = DateTime.TryParse(month + "-01", out var d)
            ? new DateTime(d.Year, d.Month, 1)
            : new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        string Ds(DateTime v) => v.ToString("yyyy-MM-dd");
        // Two range styles are built: a..b is half-open up to the first day of the next month, and
        // a..last is inclusive up to the month's last date; for "2024-02" they are 2024-02-01,
        // 2024-03-01 and 2024-02-29.
        string a = Ds(first), b = Ds(first.AddMonths(1)), last = Ds(first.AddMonths(1).AddDays(-1));
        var p = new[] { ("$a", (object?)a), ("$b", (object?)b) };
        var pl = new[] { ("$a", (object?)a), ("$l", (object?)last) };

        (decimal vendasBruto, decimal cmvTotal, int itensSemCusto, decimal receitaSemCusto) =
            _db.Query(@"SELECT COALESCE(SUM(i.qty*i.unit_price),0), COALESCE(SUM(i.qty*COALESCE(i.unit_cost,0)),0),
                COALESCE(SUM(CASE WHEN i.unit_cost IS NULL THEN 1 ELSE 0 END),0), COALESCE(SUM(CASE WHEN i.unit_cost IS NULL THEN i.qty*i.unit_price ELSE 0 END),0)
            FROM sale_items i JOIN sales s ON s.id=i.sale_id WHERE s.status='concluida' AND s.created_at>=$a AND s.created_at<$b",
                r => (Convert.ToDecimal(r.GetDouble(0)), Convert.ToDecimal(r.GetDouble(1)), r.GetInt32(2), Convert.ToDecimal(r.GetDouble(3))), p).First();
        (int salesCount, decimal desc) = _db.Query("SELECT COUNT(*),COALESCE(SUM(discount),0) FROM sales WHERE status='concluida' AND created_at>=$a AND created_at<$b",
            r => (r.GetInt32(0), Convert.ToDecimal(r.GetDouble(1))), p).First();
        (decimal dev, decimal cmvDev) = _db.Query(@"SELECT COALESCE(SUM(ri.amount),0), COALESCE(SUM(ri.qty*COALESCE(si.unit_cost,0)),0) FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id JOIN sale_items si ON si.id=ri.sale_item_id WHERE r.created_at>=$a AND r.created_at<$b",
            r => (Convert.ToDecimal(r.GetDouble(0)), Convert.ToDecimal(r.GetDouble(1))), p).First();
        // Card fees count only paid entries in the taxa_cartao category, dated by paid_at, and use
        // paid_amount when it is present, otherwise amount.
        decimal taxasPagas = Q(@"SELECT COALESCE(SUM(COALESCE(f.paid_amount,f.amount)),0) FROM fin_entries f JOIN fin_categories c ON c.id=f.category_id WHERE c.sys='taxa_cartao' AND f.status='pago' AND f.paid_at>=$a AND f.paid_at<=$l", pl);
        // Taxa estimada das vendas AINDA a receber: informada à parte, não entra no resultado.
        decimal taxasPend = Q(@"SELECT COALESCE(SUM(f.fee_estimate),0) FROM fin_entries f JOIN sales s ON s.id=f.ref_id WHERE f.ref_type='venda' AND f.status='aberto' AND f.machine_id IS NOT NULL AND s.status='concluida' AND s.created_at>=$a AND s.created_at<$b", p);

        // Outras receitas (juros, multas, financeiras) — lançamentos receber fora do fluxo de PDV,
        // competência pelo vencimento, somados à receita líquida SEM custo (CMV zero).
        var outrasReceitas = _db.Query(@"SELECT COALESCE(c.name,'Sem categoria'), SUM(f.amount) FROM fin_entries f LEFT JOIN fin_categories c ON c.id=f.category_id
            WHERE f.kind='receber' AND f.status<>'cancelado' AND COALESCE(f.ref_type,'')<>'venda' AND f.due_date>=$a AND f.due_date<=$l GROUP BY c.id ORDER BY 2 DESC",
            r => new DreLine(r.GetString(0), Convert.ToDecimal(r.GetDouble(1)), 0m), pl);
        // Despesas operacionais — compromissos a pagar por competência (vencimento),
        // EXCETO as sistêmicas que já entram no DRE por outro caminho (compra=CMV, taxa_cartao, devolução).
        var despesas = _db.Query(@"SELECT COALESCE(c.name,'Sem categoria'), SUM(f.amount), SUM(CASE WHEN f.status='pago' THEN COALESCE(f.paid_amount,f.amount) ELSE 0 END) FROM fin_entries f LEFT JOIN fin_categories c ON c.id=f.category_id
            WHERE f.kind='pagar' AND f.status<>'cancelado' AND COALESCE(c.sys,'') NOT IN ('compra','taxa_cartao','devolucao') AND f.due_date>=$a AND f.due_date<=$l GROUP BY c.id ORDER BY 2 DESC",
            r => new DreLine(r.GetString(0), Convert.ToDecimal(r.GetDouble(1)), Convert.ToDecimal(r.GetDouble(2))), pl);

        // Net revenue is gross item revenue minus sale discounts minus returned amounts; 1000
        // gross, 50 discount and 100 returned gives 850.
        decimal liquida = vendasBruto - desc - dev;
        // The returned cost uses the original sale item's unit_cost, so an item sold without a
        // cost removes nothing here.
        decimal cmv = cmvTotal - cmvDev;                         // devolução devolve o estoque → custo da venda sai do CMV
        // This is gross profit, before other revenue and operating expenses: 850 − 20 fees − 400
        // CMV = 430.
        decimal resultado = liquida - taxasPagas - cmv;
        decimal outrasTotal = outrasReceitas.Sum(x => x.Value);
        decimal despTotal = despesas.Sum(x => x.Value);
        // Margins are percentages rounded to one decimal and are 0 when the denominator is not
        // positive; the net result 430 + 30 − 200 = 260 over 850 + 30 gives 29.5.
        return new DreMonth(first.ToString("yyyy-MM"), salesCount, vendasBruto, desc, dev, liquida, taxasPagas, taxasPend, cmv, resultado, liquida > 0 ? Math.Round(resultado / liquida * 100, 1) : 0, itensSemCusto, receitaSemCusto,
            outrasReceitas, outrasTotal, despesas, despTotal, resultado + outrasTotal - despTotal, (liquida + outrasTotal) > 0 ? Math.Round((resultado + outrasTotal - despTotal) / (liquida + outrasTotal) * 100, 1) : 0);
    }

    /// <summary>
    /// Adds every additive field across the months and recomputes both margins from the summed
    /// totals rather than averaging monthly percentages; an empty sequence yields zeros.
    /// </summary>
    public static DreMonth Sum(IEnumerable<DreMonth> ms, string label)
    {
        var l = ms.ToList();
        // Lines with the same Name from different months, or from different categories sharing a
        // name, collapse into one line with their values and paid amounts added.
        List<DreLine> Merge(Func<DreMonth, List<DreLine>> pick) => l.SelectMany(pick).GroupBy(x => x.Name)
            .Select(g => new DreLine(g.Key, g.Sum(x => x.Value), g.Sum(x => x.Paid))).OrderByDescending(x => x.Value).ToList();

        decimal liquida = l.Sum(m => m.ReceitaLiquida), liqBruta = l.Sum(m => m.LucroBruto);
        decimal outrasTotal = l.Sum(m => m.OutrasReceitasTotal), despTotal = l.Sum(m => m.DespesasTotal);
        decimal resultado = liqBruta + outrasTotal - despTotal;
        return new DreMonth(label, l.Sum(m => m.SalesCount), l.Sum(m => m.VendasBruto), l.Sum(m => m.Descontos), l.Sum(m => m.Devolucoes),
            liquida, l.Sum(m => m.Taxas), l.Sum(m => m.TaxasPendentes), l.Sum(m => m.Cmv), liqBruta,
            liquida > 0 ? Math.Round(liqBruta / liquida * 100, 1) : 0, l.Sum(m => m.ItensSemCusto), l.Sum(m => m.ReceitaSemCusto),
            Merge(m => m.OutrasReceitas), outrasTotal, Merge(m => m.Despesas), despTotal, resultado, (liquida + outrasTotal) > 0 ? Math.Round(resultado / (liquida + outrasTotal) * 100, 1) : 0);
    }

    // Projeção do mês corrente (ritmo até o dia de hoje). Tudo derivado, nunca persistido.
    public static object? MonthProjection(DreMonth m, DateTime today)
    {
        // Returns null unless m is the month that contains today.
        if (m.Month != today.ToString("yyyy-MM")) return null;
        int days = DateTime.DaysInMonth(today.Year, today.Month);
        int dia = Math.Max(1, today.Day);
        // Scale factor from elapsed days: on day 10 of a 30-day month f = 3, so 1200 of net
        // revenue projects to 3600.
        decimal f = (decimal)days / dia;
        decimal liq = Math.Round(m.ReceitaLiquida * f, 2), cmv = Math.Round(m.Cmv * f, 2), tax = Math.Round(m.Taxas * f, 2);
        // Other revenue and expenses stay unscaled, because Month already counts them by due date
        // across the whole month.
        decimal res = liq - cmv - tax + m.OutrasReceitasTotal - m.DespesasTotal;
        // reliable becomes true from day 5 onward. Year reads receitaLiquida, saidas and resultado
        // from this object by reflection, so renaming those properties breaks Year at run time.
        return new { daysTotal = days, dia, reliable = dia >= 5, receitaLiquida = liq, cmv, taxas = tax, outrasReceitas = m.OutrasReceitasTotal, despesas = m.DespesasTotal, resultado = Math.Round(res, 2), saidas = cmv + tax + m.DespesasTotal };
    }

    public object Year(int year, DateTime today)
	    {
	        // Each Month call runs its own set of queries, so one Year call queries 24 months.
	        var months = Enumerable.Range(1, 12).Select(i => Month($"{year}-{i:00}")).ToList();
	        var total = Sum(months, year.ToString());
	        var prevMonths = Enumerable.Range(1, 12).Select(i => Month($"{year-1}-{i:00}")).ToList();
	        var prev = Sum(prevMonths, (year-1).ToString());
	        // Projeção: só o ano corrente — média mensal dos últimos 3 meses fechados com receita ou despesa.
	        object? projection = null;
	        // Other years keep projection null.
	        if (year == today.Year)
	        {
	            int thisMonth = today.Month;
	            // Closed months are those before today's month that have any revenue or expenses;
	            // the last three of them are kept. In May with an empty February, this gives Jan,
	            // Mar and Apr. In January nothing is closed, so every average is 0.
	            var closed = months.Take(thisMonth - 1).Where(m => m.ReceitaLiquida > 0 || m.DespesasTotal > 0).TakeLast(3).ToList();
	            decimal Avg(Func<DreMonth, decimal> f) => closed.Count > 0 ? closed.Average(f) : 0;
	            // Covers only the months after the current one; in December the range is empty.
	            var forecast = Enumerable.Range(thisMonth + 1, 12 - thisMonth).Select(i => new { month = $"{year}-{i:00}", receitaLiquida = Math.Round(Avg(m => m.ReceitaLiquida), 2), saidas = Math.Round(Avg(m => m.Saidas), 2), resultado = Math.Round(Avg(m => m.Resultado), 2) }).ToList();
	            var pm = MonthProjection(months[thisMonth - 1], today);
	            // Each projected total adds the actual closed months, the current month's
	            // projection and the forecast months.
	            projection = new { closedCount = closed.Count, current = pm, forecast, totalProjectedReceita = months.Take(thisMonth - 1).Sum(m => m.ReceitaLiquida) + (pm is null ? 0 : (decimal)(pm.GetType().GetProperty("receitaLiquida")!.GetValue(pm)!)) + forecast.Sum(f => f.receitaLiquida),
	                totalProjectedSaida = months.Take(thisMonth - 1).Sum(m => m.Saidas) + (pm is null ? 0 : (decimal)(pm.GetType().GetProperty("saidas")!.GetValue(pm)!)) + forecast.Sum(f => f.saidas),
	                totalProjectedResultado = months.Take(thisMonth - 1).Sum(m => m.Resultado) + (pm is null ? 0 : (decimal)(pm.GetType().GetProperty("resultado")!.GetValue(pm)!)) + forecast.Sum(f => f.resultado) };
	        }
	        return new { year, months, total, prev, projection };
	    }
}
