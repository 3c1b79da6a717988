/*
 * Tracks store credit that customers owe: open receivable rows in fin_entries with no machine_id,
 * plus payments recorded in fiado_receipts. Customers summarizes the debt per person and the
 * current month's receipts, and Statement builds one customer's ledger with a running balance.
 * Receive validates a payment, stores a receipt and then settles open entries, earliest due first,
 * splitting the entry that is only partly covered. Undo reverses this through two links:
 * receipt_id ties settled rows to their receipt, and split_of ties each paid piece to the entry it
 * was cut from. Receipt reads a receipt back through the same receipt_id link.
 */
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

public class Fiado
{
    private Database db; private Finance fin; private PayMethods pay;
    public Fiado(Database db, Finance finance, PayMethods payMethods) { this.db = db; fin = finance; pay = payMethods; }

    /// <summary>
    /// Money columns are read as double and converted to decimal; writes cast back with (double),
    /// so cent rounding is done in C# where amounts are computed.
    /// </summary>
    private static decimal M(Microsoft.Data.Sqlite.SqliteDataReader r, int i) => Convert.ToDecimal(r.GetDouble(i));
    /// <summary>
    /// The yyyy-MM-dd format makes text order match date order, so the string comparisons on due
    /// dates later in the class work.
    /// </summary>
    private static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// SaleId is null when the entry did not come from a sale, because the CASE in the query yields
    /// NULL.
    /// </summary>
    record Open(long Id, string Description, decimal Amount, string Due, long? SaleId, int InstNo, int InstTotal);
    /// <summary>
    /// Only open receivables that are not machine entries are returned, ordered by due date and
    /// then id; Receive pays them in this order, and Statement takes nextDue from the first future
    /// date.
    /// </summary>
    private List<Open> OpenEntries(long personId) => db.Query(
        @"SELECT id,description,amount,due_date,CASE WHEN ref_type='venda' THEN ref_id END,inst_no,inst_total FROM fin_entries
            WHERE kind='receber' AND status='aberto' AND machine_id IS NULL AND person_id=$p ORDER BY due_date,id",
        r => new Open(r.GetInt64(0), r.GetString(1), M(r, 2), r.GetString(3), r.IsDBNull(4) ? null : r.GetInt64(4), r.GetInt32(5), r.GetInt32(6)),
        ("$p", personId));

    /// Lista de clientes com valor em aberto + totais do topo.
    public object Customers(string? q, bool onlyOverdue)
    {
        // Read once, so both overdue expressions in the query compare against the same day; an
        // entry due today does not count as overdue.
        string today = Today;
        // A null or blank q becomes "%%", which hits the short-circuit and returns every customer.
        // The phone is WhatsApp unless that is null or empty, otherwise the plain phone. The last
        // column is the earliest overdue due date, or NULL when nothing is late.
        var rows = db.Query(
            @"SELECT p.id,p.name,p.phone,p.whatsapp,SUM(f.amount),SUM(CASE WHEN f.due_date<$t THEN f.amount ELSE 0 END),MIN(f.due_date),COUNT(*),MIN(CASE WHEN f.due_date<$t THEN f.due_date END)
            FROM fin_entries f JOIN people p ON p.id=f.person_id WHERE f.kind='receber' AND f.status='aberto' AND f.machine_id IS NULL
            AND ($q='%%' OR p.name LIKE $q COLLATE NOCASE) GROUP BY p.id",
            r => (Id: r.GetInt64(0), Name: r.GetString(1), Phone: r.IsDBNull(3) || r.GetString(3) == "" ? (r.IsDBNull(2) ? null : r.GetString(2)) : r.GetString(3), Open: M(r, 4), Overdue: M(r, 5), Oldest: r.GetString(6), Entries: r.GetInt32(7), OverdueSince: r.IsDBNull(8) ? null : r.GetString(8)),
            ("$t", today), ("$q", $"%{q?.Trim()}%"));
        // Customers with anything overdue come first, then the largest overdue amounts, then the
        // largest open totals. daysOverdue counts from the earliest overdue due date, so one ten
        // days before today gives 10.
        var list = rows.Where(x => !onlyOverdue || x.Overdue > 0).OrderByDescending(x => x.Overdue > 0).ThenByDescending(x => x.Overdue).ThenByDescending(x => x.Open)
            .Select(x => new { id = x.Id, name = x.Name, phone = x.Phone, open = x.Open, overdue = x.Overdue, entries = x.Entries, since = x.Oldest,
                daysOverdue = x.OverdueSince == null ? 0 : (int)(DateTime.Now.Date - DateTime.Parse(x.OverdueSince)).TotalDays }).ToList();
        // receivedMonth matches paid_at on its first seven characters (yyyy-MM) and sums only
        // registered receipts, not settlements made without a receipt.
        string month = DateTime.Now.ToString("yyyy-MM");
        decimal received = db.Query("SELECT COALESCE(SUM(amount),0) FROM fiado_receipts WHERE substr(paid_at,1,7)=$m",
            r => M(r, 0), ("$m", month)).First();
        // The totals use rows, not list, so the onlyOverdue filter changes the list but not the
        // summary numbers.
        return new { list, totalOpen = rows.Sum(x => x.Open), totalOverdue = rows.Sum(x => x.Overdue), customers = rows.Count, withOverdue = rows.Count(x => x.Overdue > 0), receivedMonth = received };
    }

    /// Extrato de um cliente: tudo que foi vendido fiado + recebimentos + o que ainda está aberto.
    public object? Statement(long personId)
    {
        // When no person matches, FirstOrDefault returns a default tuple whose Name is null; the
        // next line uses that to detect a missing customer.
        var person = db.Query("SELECT id,name,phone,whatsapp,document FROM people WHERE id=$i",
            r => (Id: r.GetInt64(0), Name: r.GetString(1), Phone: r.IsDBNull(2) ? null : r.GetString(2),
                  Whatsapp: r.IsDBNull(3) ? null : r.GetString(3), Document: r.IsDBNull(4) ? null : r.GetString(4)),
            ("$i", personId)).FirstOrDefault();
        if (person.Name == null) return null;

        var openEntries = OpenEntries(personId);
        string today = Today;
        // Each source below adds Ev items: sales and standalone debts as debits, receipts and
        // direct settlements as credits.
        var events = new List<Ev>();
        // Vendas a prazo desse cliente (as parcelas podem ter outro cliente, raro mas possível — pela venda).
        foreach (var s in db.Query(
            @"SELECT f.ref_id,COALESCE(s.created_at,MIN(f.created_at)),SUM(f.amount) FROM fin_entries f LEFT JOIN sales s ON s.id=f.ref_id
                WHERE f.kind='receber' AND f.person_id=$p AND f.machine_id IS NULL AND f.status<>'cancelado' AND f.ref_type='venda' GROUP BY f.ref_id",
            r => (Sale: r.GetInt64(0), Date: r.GetString(1), Amount: M(r, 2)), ("$p", personId)))
            events.Add(new Ev(s.Date[..10], s.Sale, "venda", $"Venda nº {s.Sale} a prazo", s.Amount, 0m, s.Sale));
        // Dívidas avulsas (sem venda).
        foreach (var a in db.Query(
            @"SELECT COALESCE(split_of,id),MIN(description),SUM(amount),MIN(created_at) FROM fin_entries WHERE kind='receber' AND person_id=$p AND machine_id IS NULL AND status<>'cancelado'
                AND COALESCE(ref_type,'')<>'venda' GROUP BY COALESCE(split_of,id)", r => (Id: r.GetInt64(0), Desc: r.GetString(1), Amount: M(r, 2), Date: r.GetString(3)), ("$p", personId)))
            events.Add(new Ev(a.Date[..10], a.Id, "avulso", a.Desc, a.Amount, 0, null, null));
        // Recebimentos já registrados (recibos).
        foreach (var rc in db.Query("SELECT id,paid_at,amount,method FROM fiado_receipts WHERE person_id=$p",
            r => (Id: r.GetInt64(0), Date: r.GetString(1), Amount: M(r, 2), Method: r.GetString(3)), ("$p", personId)))
            events.Add(new Ev(rc.Date, rc.Id, "recebimento", $"Recebimento (recibo nº {rc.Id}) · {PayMethods.KindLabel(rc.Method)}", 0, rc.Amount, null, rc.Id));
        // Baixas que não vieram de um recebimento registrado (p.ex. cartão/boleto/editadas direto).
        foreach (var b in db.Query("SELECT id,description,amount,paid_at FROM fin_entries WHERE kind='receber' AND person_id=$p AND machine_id IS NULL AND status='pago' AND receipt_id IS NULL",
            r => (Id: r.GetInt64(0), Desc: r.GetString(1), Amount: M(r, 2), Date: r.GetString(3)), ("$p", personId)))
            events.Add(new Ev(b.Date, b.Id, "baixa", "Baixa: " + b.Desc, 0, b.Amount, null, null));

        // Saldo corrido em ordem cronológica (no mesmo dia: vendas antes dos recebimentos).
        decimal running = 0m;
        // Sorted by date, then debits before credits on the same day, then by Order. The running
        // balance is accumulated inside Select, so it relies on the single ToList pass in this
        // order. Example: a 100 sale and a 30 receipt on one day give balances 100 and 70.
        var movements = events.OrderBy(e => e.Date).ThenBy(e => e.Kind == "recebimento" || e.Kind == "baixa" ? 1 : 0)
            .ThenBy(e => e.Order).Select(e => { running += e.Debit - e.Credit; return new { date = e.Date, type = e.Kind, text = e.Text, debit = e.Debit, credit = e.Credit, balance = running, saleId = e.SaleId, receiptId = e.ReceiptId }; })
            .ToList();
        // Returns at most the 50 newest receipts, with the balance_after stored when each was
        // taken.
        var receipts = db.Query("SELECT r.id,r.paid_at,r.amount,r.balance_after,r.method,r.created_by FROM fiado_receipts r WHERE r.person_id=$p ORDER BY r.id DESC LIMIT 50",
            r => new { id = r.GetInt64(0), date = r.GetString(1), amount = M(r, 2), balanceAfter = M(r, 3), method = PayMethods.KindLabel(r.GetString(4)), by = r.IsDBNull(5) ? null : r.GetString(5) }, ("$p", personId));
        // overdueTotal counts due dates strictly before today. nextDue is the earliest date on or
        // after today because openEntries is sorted, and it is null when none exists. Movements
        // are reversed to newest first, but each keeps the balance computed in date order.
        return new
        {
            person = new { id = person.Id, name = person.Name, phone = string.IsNullOrWhiteSpace(person.Whatsapp) ? person.Phone : person.Whatsapp, document = person.Document },
            openTotal = openEntries.Sum(x => x.Amount),
            overdueTotal = openEntries.Where(x => x.Due.CompareTo(today) < 0).Sum(x => x.Amount),
            nextDue = openEntries.Where(x => x.Due.CompareTo(today) >= 0).Select(x => x.Due).FirstOrDefault(),
            open = openEntries.Select(x => new { id = x.Id, description = x.Description, amount = x.Amount, due = x.Due, saleId = x.SaleId, inst = x.InstNo, instTotal = x.InstTotal, overdue = x.Due.CompareTo(today) < 0 }).ToList(),
            movements = movements.AsEnumerable().Reverse().ToList(),
            receipts,
        };
    }

    /// Recebe um valor no fiado — abate as contas em aberto do cliente (da mais antiga para a mais nova) e guarda o recibo.
    public static readonly string[] ReceiveKinds = ["dinheiro", "pix", "transferencia", "boleto"];

    /// <summary>
    /// Returns an error message, or null on success. id is the new receipt's id, and stays 0
    /// whenever a message is returned.
    /// </summary>
    public string? Receive(FiadoReceiveReq r, string user, out long id)
    {
        id = 0;
        if (db.Query("SELECT 1 FROM people WHERE id=$i", x => 1, ("$i", r.PersonId)).Count == 0) return "Cliente não encontrado.";
        // Rounded to cents before any check. decimal.Round uses banker's rounding by default, so
        // 10.005 becomes 10.00 and 10.015 becomes 10.02.
        decimal amount = decimal.Round(r.Amount, 2);
        if (amount <= 0) return "Informe o valor recebido.";
        var open = OpenEntries(r.PersonId);
        decimal totalOpen = open.Sum(x => x.Amount);
        if (open.Count == 0) return "Este cliente não tem valor em aberto.";
        // Half a cent of tolerance lets a payment equal to the displayed total pass despite
        // double-to-decimal noise.
        if (amount > totalOpen + 0.005m) return $"O valor recebido ({amount:0.00}) é maior que o devido ({totalOpen:0.00}).";
        // A null or non-positive MethodId leaves m null, which the next check rejects with the
        // same message as a wrong method kind or a method without an account.
        PayMethodRow? m = r.MethodId is > 0 ? pay.Get(r.MethodId.Value) : null;
        if (m is null || !m.Active || !ReceiveKinds.Contains(m.Kind) || m.AccountId is null or <= 0) return "Escolha a forma de recebimento: dinheiro, Pix, transferência ou boleto.";
        var acc = fin.Account(m.AccountId.Value);
        if (acc is null || !acc.Active) return "A conta desta forma de pagamento está inativa.";
        // An empty date means today. Any parseable date is normalized to yyyy-MM-dd, the format
        // the closed-day check and later string comparisons expect.
        string date = string.IsNullOrWhiteSpace(r.Date) ? Today : r.Date;
        if (!DateTime.TryParse(date, out var d)) return "Data inválida.";
        if (d.Date > DateTime.Now.Date) return "A data do recebimento não pode ser no futuro.";
        date = d.ToString("yyyy-MM-dd");
        // A closed day for the method's account blocks the receipt, and the same check guards
        // Undo.
        if (fin.ClosedDay(m.AccountId, date)) return fin.ClosedMsg(m.AccountId, date);

        // balance_after records what remained open right after this payment, e.g. 130 open minus
        // 100 received stores 30.
        db.Execute("INSERT INTO fiado_receipts(person_id,amount,balance_after,method_id,method,account_id,paid_at,note,created_by) VALUES($p,$a,$b,$m,$k,$ac,$d,$n,$u)",
            ("$p", r.PersonId), ("$a", (double)amount), ("$b", (double)decimal.Round(totalOpen - amount, 2)), ("$m", m.Id), ("$k", m.Kind), ("$ac", m.AccountId),
            ("$d", date), ("$n", string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim()), ("$u", user));
        // The receipt id is stored as receipt_id on every entry settled below; Receipt and Undo
        // find those entries through it.
        id = db.Query("SELECT last_insert_rowid()", r => r.GetInt64(0)).First();

        // Abate da mais antiga: paga a parcela e, se sobrar, divide o resto nela.
        decimal left = amount;
        // Because open is sorted by due date, the earliest debts are paid first.
        foreach (var e in open)
        {
            // Stops once less than half a cent remains, so leftover rounding noise never creates a
            // tiny split.
            if (left <= 0.004m) break;
            decimal take = Math.Min(e.Amount, left);
            left -= take;
            // Example: open entries of 50 and 80 with 100 received. The 50 is fully paid; the 80
            // takes the remaining 50, leaving 30, which goes to the split branch.
            if (e.Amount - take < 0.005m)
                db.Execute("UPDATE fin_entries SET status='pago',paid_at=$d,paid_amount=amount,method=$k,account_id=$ac,receipt_id=$r WHERE id=$i",
                    ("$d", date), ("$k", m.Kind), ("$ac", m.AccountId), ("$r", id), ("$i", e.Id));
            else // recebimento parcial: divide — uma parcela paga com esse valor, outra em aberto com o restante
            {
                // Copies the entry as a new paid row for the amount taken, with split_of pointing
                // to the original. The original keeps its id, due date and installment numbers and
                // stays open.
                db.Execute(@"INSERT INTO fin_entries(kind,person_id,description,amount,due_date,status,paid_at,paid_amount,method,note,ref_type,ref_id,inst_no,inst_total,account_id,category_id,created_by,receipt_id,split_of)
                    SELECT kind,person_id,description,$t,due_date,'pago',$d,$t,$k,note,ref_type,ref_id,inst_no,inst_total,$ac,category_id,$u,$r,id FROM fin_entries WHERE id=$i",
                    ("$t", (double)take), ("$d", date), ("$k", m.Kind), ("$ac", m.AccountId), ("$u", user), ("$r", id), ("$i", e.Id));
                // The original is reduced to the unpaid rest; in the example it goes from 80 to
                // 30.
                db.Execute("UPDATE fin_entries SET amount=$a WHERE id=$i", ("$a", (double)decimal.Round(e.Amount - take, 2)), ("$i", e.Id));
            }
        }
        return null;
    }

    /// Dados do recibo (cliente, valor, o que foi abatido) pra imprimir.
    public object? Receipt(long id)
    {
        // The people join is inner, so a receipt whose person row is missing comes back as a
        // default tuple; the account name is optional.
        var rc = db.Query(@"SELECT r.id,r.person_id,p.name,r.amount,r.balance_after,r.method,r.paid_at,r.note,r.created_by,r.created_at,a.name FROM fiado_receipts r
            JOIN people p ON p.id=r.person_id LEFT JOIN fin_accounts a ON a.id=r.account_id WHERE r.id=$i",
            r => (Id: r.GetInt64(0), Person: r.GetInt64(1), Name: r.GetString(2), Amount: M(r, 3), Balance: M(r, 4), Method: r.GetString(5), Date: r.GetString(6),
                  Note: r.IsDBNull(7) ? null : r.GetString(7), By: r.IsDBNull(8) ? null : r.GetString(8), CreatedAt: r.GetString(9), Account: r.IsDBNull(10) ? null : r.GetString(10)), ("$i", id)).FirstOrDefault();
        // A null Name means no receipt was found, the same default-tuple test used in Statement.
        if (rc.Name == null) return null;
        // link is true for rows created by a partial payment, meaning split pieces cut from a
        // larger entry.
        var applied = db.Query("SELECT description,due_date,amount,inst_no,inst_total,split_of FROM fin_entries WHERE receipt_id=$i ORDER BY due_date,id",
            r => new { description = r.GetString(0), due = r.GetString(1), amount = M(r, 2), inst = r.GetInt32(3), instTotal = r.GetInt32(4), link = !r.IsDBNull(5) }, ("$i", id));
        return new { id = rc.Id, personId = rc.Person, name = rc.Name, amount = rc.Amount, balanceAfter = rc.Balance, method = PayMethods.KindLabel(rc.Method), account = rc.Account, date = rc.Date, note = rc.Note, by = rc.By, createdAt = rc.CreatedAt, applied };
    }

    /// Desfaz um recebimento: reabre as parcelas que ele pagou (juntando os pedaços quando há parcial) e apaga o recibo.
    public string? Undo(long id)
    {
        // Only the account and paid date are needed, for the closed-day check below.
        var rc = db.Query("SELECT account_id,paid_at FROM fiado_receipts WHERE id=$i", r => (Acc: r.IsDBNull(0) ? (long?)null : r.GetInt64(0), Date: r.GetString(1)), ("$i", id)).FirstOrDefault();
        // A missing receipt yields a default tuple with a null Date.
        if (rc.Date == null) return "Recebimento não encontrado.";
        if (fin.ClosedDay(rc.Acc, rc.Date)) return fin.ClosedMsg(rc.Acc, rc.Date);
        var parts = db.Query("SELECT id,amount,split_of FROM fin_entries WHERE receipt_id=$i", r => (Id: r.GetInt64(0), Amount: M(r, 1), Split: r.IsDBNull(2) ? (long?)null : r.GetInt64(2)), ("$i", id));
        // Bloqueia se alguma parcela de origem já foi cancelada/paga de novo depois (ficaria inconsistente).
        foreach (var p in parts.Where(p => p.Split is not null))
            if (db.Query("SELECT 1 FROM fin_entries WHERE id=$i AND status='aberto'", z => 1, ("$i", p.Split!.Value)).Count == 0) return "A parcela de origem deste recebimento já foi paga ou cancelada depois. Desfaça primeiro os recebimentos mais novos.";
        // A split piece gives its amount back to its origin and is deleted, so in the example the
        // 30 returns to 80. A fully paid entry is reopened and its payment fields are cleared.
        foreach (var p in parts)
        {
            if (p.Split is { } orig)
            {
                db.Execute("UPDATE fin_entries SET amount=amount+$a WHERE id=$i", ("$a", (double)p.Amount), ("$i", orig));
                db.Execute("DELETE FROM fin_entries WHERE id=$i", ("$i", p.Id));
            }
            else
                db.Execute("UPDATE fin_entries SET status='aberto',paid_at=NULL,paid_amount=NULL,method=NULL,account_id=NULL,receipt_id=NULL WHERE id=$i", ("$i", p.Id));
        }
        // The receipt is deleted only after no entry still refers to it through receipt_id.
        db.Execute("DELETE FROM fiado_receipts WHERE id=$i", ("$i", id));
        return null;
    }

    // Um evento do extrato: venda a prazo ou dívida avulsa (débito), recebimento ou baixa (crédito).
    record Ev(string Date, long Order, string Kind, string Text, decimal Debit, decimal Credit, long? SaleId = null, long? ReceiptId = null);
}
