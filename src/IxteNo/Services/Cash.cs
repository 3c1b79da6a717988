/*
 * Tracks each account's daily cash. A morning count is compared with the balance built from
 * everything paid and transferred before the day. An end-of-day count is compared with that
 * balance plus the day's paid entries and transfers. Transfers move money between accounts. Open
 * and Close each store expected, counted and diff. When asked to adjust, they also write a paid
 * fin_entries row (receber or pagar) tagged with ref_type 'abertura' or 'fechamento' and the new
 * row id. Close takes its figures from Day so what is stored matches what is shown. Undo and
 * reopen stamp a timestamp rather than delete, and cancel the linked adjustment entry. Money is
 * written as double and read back as decimal.
 */
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

/// <summary>Caixa do dia: abertura (contagem do manhã) e fechamento (contagem do fim do dia), movimentação livre entre caixas e a explicação
/// do dinheiro de cada um. O caixa só gira valores 'pago' (vendas à vista, recebimentos, pagamentos à vista): crediário e rejeitada não entram,
/// e são contados no dia em que realmente caem.</summary>
public class Cash
{
    private readonly Database db;
    private readonly Finance fin;

    public Cash(Database db, Finance finance)
    {
        this.db = db;
        fin = finance;
    }

    /// <summary>
    /// ISO yyyy-MM-dd from the local clock, so stored dates compare correctly as plain strings in
    /// SQL (paid_at&lt;$d, t.date&lt;$d).
    /// </summary>
    private static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// Money columns are read as double and converted to decimal, matching the (double) casts used
    /// on every insert.
    /// </summary>
    private static decimal M(SqliteDataReader r, int i) => Convert.ToDecimal(r.GetDouble(i));

    /// <summary>
    /// Column order here must match the ordinals used by TrMap. The inner joins drop any transfer
    /// whose account row is missing.
    /// </summary>
    private const string TrSel =
        "SELECT t.id,t.from_id,fa.name,t.to_id,ta.name,t.amount,t.date,t.note,t.created_by,t.undone_at,t.kind " +
        "FROM fin_transfers t JOIN fin_accounts fa ON fa.id=t.from_id JOIN fin_accounts ta ON ta.id=t.to_id";

    /// <summary>
    /// Undone is true whenever undone_at holds any value. Note and creator may be null.
    /// </summary>
    private static TransferRow TrMap(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetInt64(3), r.GetString(4),
        M(r, 5), r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7),
        r.IsDBNull(8) ? null : r.GetString(8), !r.IsDBNull(9), r.GetString(10));

    /// <summary>Transferências recentes (decrescente).</summary>
    public List<TransferRow> Transfers(int limit = 100) => db.Query(TrSel +
        " ORDER BY t.date DESC, t.id DESC LIMIT $l", TrMap, ("$l", limit));

    /// <summary>
    /// Returns null when no transfer has this id. Undone transfers are still returned.
    /// </summary>
    public TransferRow Transfer(long id) => db.Query(TrSel + " WHERE t.id=$i", TrMap, ("$i", id)).FirstOrDefault();

    /// <summary>Registra uma movimentação entre caixas/contas: sangria (caixa → caixa principal), suprimento (principal → caixa) ou depósito (caixa →
    /// banco). Não é venda nem despesa: só tira de um lugar e põe em outro. Vale na data e pode ser desfeita.</summary>
    /// <param name="id">devolve a id criada.</param>
    public string Transfer(TransferReq r, string user, out long id)
    {
        // id stays 0 on every validation failure. A null return means success and a valid id.
        id = 0;
        // Rounding happens before the zero check, so 0.004 becomes 0.00 and is rejected below.
        decimal a = Math.Round(r.Amount, 2);
        if (r.FromId == r.ToId) return "Escolha contas diferentes na origem e no destino.";
        if (fin.Account(r.FromId) is not { Active: true } || fin.Account(r.ToId) is not { Active: true })
            return "Escolha contas ou caixas ativos.";
        if (a <= 0) return "Informe um valor maior que zero.";
        // An empty date means today. Any parsable date is normalized to yyyy-MM-dd before being
        // checked and stored.
        string day = string.IsNullOrWhiteSpace(r.Date) ? Today : r.Date;
        if (!DateTime.TryParse(day, out var dt)) return "Data inválida.";
        if (dt.Date > DateTime.Now.Date) return "A data da transferência não pode ser no futuro.";
        day = dt.ToString("yyyy-MM-dd");
        // Both sides are checked because a transfer changes the balance of both accounts. A closed
        // day on either one blocks it.
        foreach (long acc in new[] { r.FromId, r.ToId })
            if (fin.ClosedDay(acc, day)) return fin.ClosedMsg(acc, day);
        // Only 'sangria' and 'suprimento' are kept as kind. Any other value, deposits included, is
        // stored as 'transferencia'.
        db.Execute("INSERT INTO fin_transfers(from_id,to_id,amount,date,note,created_by,kind) VALUES($f,$t,$a,$d,$n,$u,$k)",
            ("$f", r.FromId), ("$t", r.ToId), ("$a", (double)a), ("$d", day),
            ("$k", r.Kind is "sangria" or "suprimento" ? r.Kind : "transferencia"),
            ("$n", string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim()), ("$u", user));
        // Reads the row id of the insert just executed, so it must stay directly after it.
        id = db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
        return null;
    }

    /// <summary>
    /// Soft undo: the row stays, and every balance query here skips rows with undone_at set. Both
    /// accounts must still be open on the transfer's stored date.
    /// </summary>
    public string UndoTransfer(TransferRow t)
    {
        if (t.Undone) return "Esta transferência já foi desfeita.";
        foreach (long acc in new[] { t.FromId, t.ToId })
            if (fin.ClosedDay(acc, t.Date)) return fin.ClosedMsg(acc, t.Date);
        db.Execute("UPDATE fin_transfers SET undone_at=datetime('now','localtime') WHERE id=$i", ("$i", t.Id));
        return null;
    }

    /// <summary>O que a conta tem no começo de um dia = saldo inicial + pago (anteriores ao dia) + entrada menos saída das transferências
    /// não desfeitas antes do dia.</summary>
    private decimal OpeningBalance(long accountId, string d) => Convert.ToDecimal(db.Query(
        @"SELECT a.initial_balance
            + COALESCE((SELECT SUM(CASE f.kind WHEN 'receber' THEN COALESCE(f.paid_amount,f.amount)
                       ELSE -COALESCE(f.paid_amount,f.amount) END) FROM fin_entries f
                         WHERE f.account_id=a.id AND f.status='pago' AND f.paid_at<$d),0)
            + COALESCE((SELECT SUM(t.amount) FROM fin_transfers t WHERE t.to_id=a.id AND t.undone_at IS NULL AND t.date<$d),0)
            - COALESCE((SELECT SUM(t.amount) FROM fin_transfers t WHERE t.from_id=a.id AND t.undone_at IS NULL AND t.date<$d),0)
          FROM fin_accounts a WHERE a.id=$a", x => x.GetDouble(0), ("$a", accountId), ("$d", d)).FirstOrDefault());

    /// <summary>O que os ajustes da abertura (recebimento de uma sobra, pagamento de uma falta) somaram no dia: entram no ponto de partida
    /// do esperado, e não no pago do dia.</summary>
    private decimal OpeningAdjustment(long accountId, string d) => Convert.ToDecimal(db.Query(
        @"SELECT COALESCE(SUM(CASE kind WHEN 'receber' THEN amount ELSE -amount END),0)
          FROM fin_entries WHERE account_id=$a AND status='pago' AND ref_type='abertura' AND paid_at=$d",
        x => x.GetDouble(0), ("$a", accountId), ("$d", d)).First());

    private const string OpSel =
        "SELECT o.id,o.account_id,a.name,o.day,o.expected,o.counted,o.diff,o.adjusted,o.note,o.opened_by,o.opened_at " +
        "FROM cash_openings o JOIN fin_accounts a ON a.id=o.account_id";

    /// <summary>
    /// r.GetInt32(7) == 1 turns the stored 0/1 flag into adjusted.
    /// </summary>
    private static OpeningRow OpMap(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), M(r, 4), M(r, 5), M(r, 6), r.GetInt32(7) == 1,
        r.IsDBNull(8) ? null : r.GetString(8), r.IsDBNull(9) ? null : r.GetString(9), r.GetString(10));

    /// <summary>Aberturas (recentes primeiro), sem as desfeitas.</summary>
    public List<OpeningRow> Openings(long? accountId = null, string? day = null, int limit = 60) => db.Query(
        OpSel + $" WHERE o.undone_at IS NULL {(accountId > 0 ? "AND o.account_id=$a" : "")} {(day != null ? "AND o.day=$d" : "")} ORDER BY o.day DESC, o.id DESC LIMIT $l",
        OpMap, [("$l", (object)limit), .. (accountId > 0 ? new[] { ("$a", (object)accountId) } : Array.Empty<(string, object)>()), .. (day != null ? new[] { ("$d", (object)day) } : Array.Empty<(string, object)>())]);

    /// <summary>
    /// Expected comes from OpeningBalance, which counts only entries and transfers strictly before
    /// the day. Example: initial 100, 50 received yesterday and 30 transferred out yesterday give
    /// 120. Counting 125 gives diff 5, and with Adjust a receber entry of 5 is written.
    /// </summary>
    public string Open(CashOpenReq r, string user, out long id)
    {
        id = 0;
        // The account must exist and be active.
        if (fin.Account(r.AccountId) is not { Active: true }) return "Escolha uma conta ou caixa ativo.";
        string day = string.IsNullOrWhiteSpace(r.Day) ? Today : r.Day;
        if (!DateTime.TryParse(day, out var dt)) return "Dia inválido.";
        if (dt.Date > DateTime.Now.Date) return "Não dá para abrir um dia futuro.";
        day = dt.ToString("yyyy-MM-dd");
        // A day already closed for this account cannot get a new opening.
        if (fin.ClosedDay(r.AccountId, day)) return "Este dia já está fechado para essa conta.";
        // One live opening per account per day. Openings ignores undone rows, so after UndoOpening
        // the day can be counted again.
        if (Openings(r.AccountId, day).Count > 0)
            return "O caixa já foi aberto neste dia. Desfaça a abertura para contar de novo.";
        if (r.Counted < 0) return "O valor contado não pode ser negativo.";
        // The day's own opening adjustment has paid_at equal to the day, so the strict paid_at<$d
        // keeps it out of this figure.
        decimal expected = OpeningBalance(r.AccountId, day);
        decimal counted = Math.Round(r.Counted, 2);
        decimal diff = Math.Round(counted - expected, 2);
        // A diff that rounds below one cent never creates an entry, even with Adjust on.
        bool adjusted = r.Adjust && Math.Abs(diff) >= 0.01m;
        db.Execute("INSERT INTO cash_openings(account_id,day,expected,counted,diff,adjusted,note,opened_by) VALUES($a,$d,$e,$c,$x,$j,$n,$u)",
            ("$a", r.AccountId), ("$d", day), ("$e", (double)expected), ("$c", (double)counted), ("$x", (double)diff),
            ("$j", adjusted ? 1 : 0), ("$n", string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim()), ("$u", user));
        // Captured before the adjustment insert, which would replace last_insert_rowid and which
        // needs this id as ref_id.
        id = db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
        if (adjusted)
        {
            // The sign of diff picks the kind. The amount is always written as the absolute value.
            string kind = diff > 0 ? "receber" : "pagar";
            // Due and paid dates are both the opened day, in cash ('dinheiro'). The category comes
            // from a subquery on sys='quebra' for the same kind, and is NULL if none matches. From
            // the next day on, this entry is part of OpeningBalance.
            db.Execute(@"INSERT INTO fin_entries(kind,description,amount,due_date,status,paid_at,paid_amount,method,account_id,ref_type,ref_id,created_by,category_id)
                VALUES($k,$ds,$a,$d,'pago',$d,$a,'dinheiro',$ac,'abertura',$i,$u,(SELECT id FROM fin_categories WHERE sys='quebra' AND kind=$k))",
                ("$k", kind), ("$ds", $"{(diff > 0 ? "Sobra" : "Falta")} de caixa — abertura de {dt:dd/MM/yyyy}"),
                ("$a", (double)Math.Abs(diff)), ("$d", day), ("$ac", r.AccountId), ("$i", id), ("$u", user));
        }
        return null;
    }

    /// <summary>
    /// Undone openings are treated as not found and return null.
    /// </summary>
    public OpeningRow Opening(long id) => db.Query(OpSel + " WHERE o.id=$i AND o.undone_at IS NULL",
        OpMap, ("$i", id)).FirstOrDefault();

    public string UndoOpening(OpeningRow o)
    {
        // A closing that still holds on the day must be reopened first, since its figures already
        // include this opening's adjustment.
        if (fin.ClosedDay(o.AccountId, o.Day)) return "Este dia já foi fechado: reabra o fechamento antes de desfazer a abertura.";
        db.Execute("UPDATE cash_openings SET undone_at=datetime('now','localtime') WHERE id=$i", ("$i", o.Id));
        // Cancelling the linked entry removes it from OpeningAdjustment and from later balances,
        // because those only sum status 'pago'.
        db.Execute("UPDATE fin_entries SET status='cancelado' WHERE ref_type='abertura' AND ref_id=$i", ("$i", o.Id));
        return null;
    }

    /// <summary>O caixa do dia dessa conta: esperado = saldo inicial + pago do dia (explicado por forma e tipo) + transferências.</summary>
    public object Day(long accountId, string day)
    {
        // An unparsable day silently falls back to today instead of failing.
        string d = DateTime.TryParse(day, out var x) ? x.ToString("yyyy-MM-dd") : Today;
        var acc = fin.Account(accountId);
        // O pago ANTES do dia sai do ponto de partida (no OpeningBalance) e aqui entram as transferências do dia por fora do "pago do dia",
        // para o esperado bater com o saldo da conta. Assim o número principal e o "quanto entrou/saiu" não discordam.
        decimal opening = OpeningBalance(accountId, d) + OpeningAdjustment(accountId, d);
        // Paid entries of the day are grouped by kind and method, with a missing method shown as
        // 'outro'. Opening adjustments are left out here because they already enter through
        // OpeningAdjustment. Closing adjustments are left out so a closing never changes the
        // expected it was based on. COALESCE on ref_type keeps rows with a NULL ref_type, which
        // NOT IN would otherwise drop.
        var paid = db.Query(@"SELECT kind, COALESCE(method,'outro'), COUNT(*), SUM(COALESCE(paid_amount,amount))
            FROM fin_entries WHERE account_id=$a AND status='pago' AND paid_at=$d
            AND COALESCE(ref_type,'') NOT IN ('fechamento','abertura') GROUP BY kind, method",
            r => (k: r.GetString(0), m: r.GetString(1), n: r.GetInt32(2), v: M(r, 3)),
            ("$a", accountId), ("$d", d));
        // Transfers in either direction on this account, kept in insertion order.
        var transfers = db.Query(TrSel + " WHERE t.undone_at IS NULL AND t.date=$d AND (t.from_id=$a OR t.to_id=$a) ORDER BY t.id",
            TrMap, ("$a", accountId), ("$d", d));
        decimal inflow = paid.Where(f => f.k == "receber").Sum(f => f.v);
        decimal outflow = paid.Where(f => f.k == "pagar").Sum(f => f.v);
        // Incoming transfers count as positive and outgoing as negative. Example: 200 in and 50
        // out give 150.
        decimal net = transfers.Sum(t => t.ToId == accountId ? t.Amount : -t.Amount);
        // Filtered by day only, not by account, so this covers every completed sale of the day by
        // payment method. It is shown for reference and does not enter expected. COUNT(DISTINCT)
        // handles sales paid with several methods.
        var bySale = db.Query(@"SELECT p.method, COUNT(DISTINCT s.id), SUM(p.amount) FROM sale_payments p JOIN sales s ON s.id=p.sale_id
            WHERE s.status='concluida' AND date(s.created_at)=$d GROUP BY p.method ORDER BY 3 DESC",
            r => new { m = r.GetString(0), n = r.GetInt32(1), v = M(r, 2) }, ("$d", d));
        // Also covers all accounts, using the date part of created_at.
        var sales = db.Query("SELECT COUNT(*),COALESCE(SUM(total),0) FROM sales WHERE status='concluida' AND date(created_at)=$d",
            r => (n: r.GetInt32(0), v: M(r, 1)), ("$d", d)).First();
        int cancelled = db.Query("SELECT COUNT(*) FROM sales WHERE status='cancelada' AND date(created_at)=$d",
            r => r.GetInt32(0), ("$d", d)).First();
        // Example: opening 120, inflow 300, outflow 80 and transfersNet -150 give expected 190.
        // closing only looks at closings not reopened, and opened only at openings not undone.
        return new
        {
            day = d, account = acc, opening,
            inflow, outflow, transfersNet = net,
            expected = opening + inflow - outflow + net,
            receivedIn = paid.Where(f => f.k == "receber").Select(f => new { m = f.m, n = f.n, v = f.v }),
            paidOut = paid.Where(f => f.k == "pagar").Select(f => new { m = f.m, n = f.n, v = f.v }),
            transfers, byForm = bySale, sales = new { n = sales.n, total = sales.v }, cancelled,
            closing = Closings(accountId, d, true).FirstOrDefault(),
            opened = Openings(accountId, d).FirstOrDefault()
        };
    }

    /* ============================== Fechamento ============================== */

    private const string ClSel =
        "SELECT c.id,c.account_id,a.name,c.day,c.opening,c.inflow,c.outflow,c.transfers,c.expected,c.counted,c.diff,c.adjusted,c.note,c.closed_by,c.closed_at,c.reopened_at " +
        "FROM cash_closings c JOIN fin_accounts a ON a.id=c.account_id";

    /// <summary>
    /// Ordinals must match ClSel. The reopened_at text at index 15 is null while the closing holds.
    /// </summary>
    private static ClosingRow ClMap(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), M(r, 4), M(r, 5), M(r, 6), M(r, 7),
        M(r, 8), M(r, 9), M(r, 10), r.GetInt32(11) == 1,
        r.IsDBNull(12) ? null : r.GetString(12), r.IsDBNull(13) ? null : r.GetString(13), r.GetString(14),
        r.IsDBNull(15) ? null : r.GetString(15));

    /// <summary>Fechamentos (recentes primeiro). Com <paramref name="openOnly"/>: só os que ainda valem — o que realmente blinda a conta.</summary>
    public List<ClosingRow> Closings(long? accountId = null, string day = null, bool openOnly = false, int limit = 60) => db.Query(
        ClSel + $" WHERE 1=1 {(accountId > 0 ? "AND c.account_id=$a" : "")} {(day != null ? "AND c.day=$d" : "")} {(openOnly ? "AND c.reopened_at IS NULL" : "")} ORDER BY c.day DESC, c.id DESC LIMIT $l",
        ClMap, [("$l", (object)limit), .. (accountId > 0 ? new[] { ("$a", (object)accountId) } : Array.Empty<(string, object)>()), .. (day != null ? new[] { ("$d", (object)day) } : Array.Empty<(string, object)>())]);

    /// <summary>
    /// Unlike Opening, this also returns reopened closings.
    /// </summary>
    public ClosingRow Closing(long id) => db.Query(ClSel + " WHERE c.id=$i", ClMap, ("$i", id)).FirstOrDefault();

    /// <summary>Fecha um dia de uma conta com o contado. Quebra de caixa vira um pagamento ou um recebimento avulso no próprio dia.</summary>
    /// <param name="id">devolve a id criada.</param>
    public string Close(CloseReq r, string user, out long id)
    {
        id = 0;
        if (fin.Account(r.AccountId) is not { Active: true }) return "Escolha uma conta ou caixa ativo.";
        // Unlike Open, there is no default to today: an empty or unparsable day is rejected.
        if (!DateTime.TryParse(r.Day, out var dt)) return "Informe o dia.";
        string d = dt.ToString("yyyy-MM-dd");
        if (dt.Date > DateTime.Now.Date) return "Não dá para fechar um dia futuro.";
        // A day can have only one closing that still holds. Reopen lifts this block.
        if (fin.ClosedDay(r.AccountId, d)) return "Este dia já está fechado para essa conta.";
        if (r.Counted < 0) return "O valor contado não pode ser negativo.";
        // Reuses Day so the stored opening, flows and expected match what the screen showed. The
        // anonymous object is read through dynamic, so renaming one of its members breaks this
        // only at run time.
        dynamic b = Day(r.AccountId, d);
        decimal opening = b.opening;
        decimal inflow = b.inflow;
        decimal outflow = b.outflow;
        decimal tnet = b.transfersNet;
        decimal expected = b.expected;
        decimal counted = Math.Round(r.Counted, 2);
        // Example: expected 190 and counted 185.50 give diff -4.50. With Adjust, a pagar entry of
        // 4.50 is written on that day.
        decimal diff = Math.Round(counted - expected, 2);
        bool adjusted = r.Adjust && Math.Abs(diff) >= 0.01m;
        db.Execute("INSERT INTO cash_closings(account_id,day,opening,inflow,outflow,transfers,expected,counted,diff,adjusted,note,closed_by) VALUES($a,$d,$o,$i,$f,$t,$e,$c,$x,$j,$n,$u)",
            ("$a", r.AccountId), ("$d", d), ("$o", (double)opening), ("$i", (double)inflow), ("$f", (double)outflow),
            ("$t", (double)tnet), ("$e", (double)expected), ("$c", (double)counted), ("$x", (double)diff),
            ("$j", adjusted ? 1 : 0), ("$n", string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim()), ("$u", user));
        // Must come before the adjustment insert, which uses it as ref_id.
        id = db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
        if (adjusted)
        {
            string kind = diff > 0 ? "receber" : "pagar";
            // The entry is paid on the closed day. Day skips 'fechamento' rows, so it changes the
            // account balance from the next day on but not this closing's expected.
            db.Execute(@"INSERT INTO fin_entries(kind,description,amount,due_date,status,paid_at,paid_amount,method,account_id,ref_type,ref_id,created_by,category_id)
                VALUES($k,$ds,$a,$d,'pago',$d,$a,'dinheiro',$ac,'fechamento',$i,$u,(SELECT id FROM fin_categories WHERE sys='quebra' AND kind=$k))",
                ("$k", kind), ("$ds", $"{(diff > 0 ? "Sobra" : "Falta")} de caixa — fechamento de {dt:dd/MM/yyyy}"),
                ("$a", (double)Math.Abs(diff)), ("$d", d), ("$ac", r.AccountId), ("$i", id), ("$u", user));
        }
        return null;
    }

    /// <summary>
    /// Reopening keeps the closing row for history. Closings with openOnly then ignores it, which
    /// frees the day for a new closing.
    /// </summary>
    public string Reopen(ClosingRow c, string user)
    {
        if (c.ReopenedAt != null) return "Este fechamento já foi reaberto.";
        db.Execute("UPDATE cash_closings SET reopened_at=datetime('now','localtime'),reopened_by=$u WHERE id=$i",
            ("$u", user), ("$i", c.Id));
        // Cancelling the quebra entry takes it out of every balance, because they only sum status
        // 'pago'.
        db.Execute("UPDATE fin_entries SET status='cancelado' WHERE ref_type='fechamento' AND ref_id=$i", ("$i", c.Id));
        return null;
    }
}
