/*
 * Keeps a ledger of payables ("pagar") and receivables ("receber") in fin_entries, plus its
 * categories and its accounts or cash boxes, all through the shared Database helper. Every entry
 * read goes through the Sel projection and Map, which must keep the same columns in the same
 * order. Validate, ValidateCategory and ValidateAccount return a Portuguese message on the first
 * failed rule, or null, and hand back a normalized copy through their out parameter. Entries move
 * between 'aberto', 'pago' and 'cancelado', with Pay, Unpay and Cancel guarding each move. Account
 * balances and the Overview chart are computed from paid entries and transfers at query time, not
 * stored.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace IxteNo.Services {
public class Finance {
    Database db;
    /// <summary>
    /// Map reads by position, so any column added here must be added to Map at the same index. The
    /// LEFT JOINs keep entries that have no person, account, machine or category, and leave the
    /// joined names null.
    /// </summary>
    const string Sel = "SELECT f.id,f.kind,f.person_id,pe.name,f.description,f.amount,f.due_date,f.status,f.paid_at,f.paid_amount,f.method,f.note,f.ref_type,f.ref_id,f.inst_no,f.inst_total,f.account_id,ac.name,f.machine_id,mc.name,f.fee_estimate,f.card_kind,f.batch_id,f.category_id,ca.name FROM fin_entries f LEFT JOIN fin_categories ca ON ca.id=f.category_id LEFT JOIN people pe ON pe.id=f.person_id LEFT JOIN fin_accounts ac ON ac.id=f.account_id LEFT JOIN card_machines mc ON mc.id=f.machine_id";
    /// <summary>
    /// Pay stores "outro" for any method not found in this list, null included.
    /// </summary>
    public static readonly string[] Methods = { "dinheiro", "pix", "boleto", "transferencia", "cartao", "cheque", "outro" };
    public Finance(Database db) => this.db = db;
    /// <summary>
    /// Dates are stored as yyyy-MM-dd text, so the SQL compares them as strings and they still sort
    /// by date.
    /// </summary>
    static string Today => DateTime.Now.ToString("yyyy-MM-dd");
    static string? S(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// Money columns are read as double and converted to decimal, so a non-numeric value in these
    /// columns throws here.
    /// </summary>
    static decimal? D(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToDecimal(r.GetDouble(i));

    /// <summary>
    /// Indexes 1, 4–7, 14 and 15 are read without a null check, so a NULL in kind, description,
    /// amount, due_date, status, inst_no or inst_total throws.
    /// </summary>
    static FinRow Map(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetInt64(2), S(r, 3), r.GetString(4), Convert.ToDecimal(r.GetDouble(5)),
        r.GetString(6), r.GetString(7), S(r, 8), D(r, 9), S(r, 10), S(r, 11), S(r, 12), r.IsDBNull(13) ? null : r.GetInt64(13), r.GetInt32(14), r.GetInt32(15), r.IsDBNull(16) ? null : r.GetInt64(16),
        S(r, 17), r.IsDBNull(18) ? null : r.GetInt64(18), S(r, 19), D(r, 20), S(r, 21), r.IsDBNull(22) ? null : r.GetInt64(22), r.IsDBNull(23) ? null : r.GetInt64(23), S(r, 24));

    // ---------- consultas ----------

    public (List<FinRow> List, int Total, decimal Sum) Search(string kind, string? q, string? status, string? from, string? to, int page, int size, long? categoryId = null) {
        // Each filter adds one clause and its parameters. The clauses are joined with AND, and the
        // kind filter is always the first one.
        var where = new List<string> { "f.kind=$k" };
        var par = new List<(string, object?)> { ("$k", kind) };
        // The search text is trimmed and wrapped in %, so "luz" becomes "%luz%". It matches the
        // description or the person's name, ignoring case.
        if (!string.IsNullOrWhiteSpace(q)) { where.Add("(f.description LIKE $q COLLATE NOCASE OR pe.name LIKE $q COLLATE NOCASE)"); par.Add(("$q", "%" + q.Trim() + "%")); }
        // A null or unknown status adds no filter. "vencido" means still open with a due date
        // before today.
        switch (status) {
            case "aberto": where.Add("f.status='aberto'"); break;
            case "vencido": where.Add("f.status='aberto' AND f.due_date<$today"); par.Add(("$today", Today)); break;
            case "pago": where.Add("f.status='pago'"); break;
            case "cancelado": where.Add("f.status='cancelado'"); break;
        }
        // from and to accept any text DateTime can parse and are rewritten as yyyy-MM-dd. Text
        // that doesn't parse is silently ignored.
        if (DateTime.TryParse(from, out var fd)) { where.Add("f.due_date>=$from"); par.Add(("$from", fd.ToString("yyyy-MM-dd"))); }
        if (DateTime.TryParse(to, out var ld)) { where.Add("f.due_date<=$to"); par.Add(("$to", ld.ToString("yyyy-MM-dd"))); }
        // A null or non-positive categoryId makes this comparison false, so no category filter is
        // added.
        if (categoryId > 0) { where.Add("f.category_id=$cat"); par.Add(("$cat", categoryId)); }
        string ws = "WHERE " + string.Join(" AND ", where);
        // The count and sum cover the whole filtered set, not just the page. This query joins only
        // people, so every WHERE clause may refer only to f and pe.
        var tot = db.Query("SELECT COUNT(*),COALESCE(SUM(f.amount),0) FROM fin_entries f LEFT JOIN people pe ON pe.id=f.person_id " + ws,
            r => (r.GetInt32(0), Convert.ToDecimal(r.GetDouble(1))), par.ToArray()).First();
        // A page below 1 is treated as 1. Page 3 with size 20 gives OFFSET 40.
        var p2 = par.Concat(new (string, object?)[] { ("$lim", size), ("$off", (Math.Max(page, 1) - 1) * size) }).ToArray();
        // Paid lists show the newest payment first, the rest are ordered by due date. f.id breaks
        // ties so pages don't overlap.
        var order = status == "pago" ? "f.paid_at DESC, f.id DESC" : "f.due_date, f.id";
        var list = db.Query($"{Sel} {ws} ORDER BY {order} LIMIT $lim OFFSET $off", Map, p2);
        return (list, tot.Item1, tot.Item2);
    }

    // Entradas vindas de cartão (machine_id preenchido). `machine` filtra uma maquininha específica.
    public List<FinRow> CardEntries(long? machine, string status)
        => db.Query(Sel + " WHERE f.kind='receber' AND f.machine_id IS NOT NULL AND f.status=$s " + (machine > 0 ? "AND f.machine_id=$m" : "") + " ORDER BY f.due_date, f.id",
            Map, machine > 0 ? new (string, object?)[] { ("$s", status), ("$m", machine) } : new (string, object?)[] { ("$s", status) });

    // Marca as entradas selecionadas (em aberto) como sendo desta maquininha.
    public void TagCard(List<long> ids, long machineId, string kind, decimal feePct) {
        // Each id gets its own UPDATE, and ids with no matching row change nothing. The fee is
        // computed in SQL from the stored amount: 150.00 at 2.5% gives 3.75.
        foreach (var id in ids)
            db.Execute("UPDATE fin_entries SET machine_id=$m,card_kind=$k,fee_estimate=ROUND(amount*$p/100.0,2) WHERE id=$i",
                ("$m", machineId), ("$k", kind), ("$p", (double)feePct), ("$i", id));
    }

    // Lançamentos gerados por um movimento (ref_type + ref_id): venda, compra, taxa_cartao.
    public List<FinRow> ByRef(string refType, long refId) => db.Query(Sel + " WHERE f.ref_type=$t AND f.ref_id=$r ORDER BY f.due_date, f.id", Map, ("$t", refType), ("$r", refId));

    // Há pelo menos uma parcela de cartão dessa venda conciliada? Aí ela não pode ser cancelada.
    public bool HasSettledCard(string refType, long refId) => db.Query("SELECT 1 FROM fin_entries WHERE ref_type=$t AND ref_id=$r AND batch_id IS NOT NULL AND status='pago'", x => 1, ("$t", refType), ("$r", refId)).Count > 0;
    /// <summary>
    /// Every entry of the reference that isn't already cancelled is switched, paid entries
    /// included.
    /// </summary>
    public void CancelByRef(string refType, long refId) => db.Execute("UPDATE fin_entries SET status='cancelado' WHERE ref_type=$t AND ref_id=$r AND status<>'cancelado'", ("$t", refType), ("$r", refId));

    /// <summary>
    /// Returns null when the id doesn't exist.
    /// </summary>
    public FinRow? Get(long id) => db.Query(Sel + " WHERE f.id=$i", Map, ("$i", id)).FirstOrDefault();

    /// <summary>
    /// Splits open entries of one kind into overdue, due today, due in the next seven days, and all
    /// open. It also adds up what was paid since the first day of the current month.
    /// </summary>
    public object Summary(string kind) {
        // mes is the first day of this month as text, so paid_at>=mes selects every payment from
        // that day on.
        string t = Today, soon = DateTime.Now.AddDays(7).ToString("yyyy-MM-dd"), mes = DateTime.Now.ToString("yyyy-MM-01");
        // sum and cnt put $k before the caller's parameters. cond is pasted into the SQL, so it is
        // only ever given fixed strings here.
        decimal sum(string cond, params (string, object?)[] p) => Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(amount),0) FROM fin_entries WHERE kind=$k AND " + cond, r => r.GetDouble(0), new (string, object?)[] { ("$k", kind) }.Concat(p).ToArray()).First());
        int cnt(string cond, params (string, object?)[] p) => db.Query("SELECT COUNT(*) FROM fin_entries WHERE kind=$k AND " + cond, r => r.GetInt32(0), new (string, object?)[] { ("$k", kind) }.Concat(p).ToArray()).First();
        return new {
            vencido = sum("status='aberto' AND due_date<$t", ("$t", t)), qtdVencido = cnt("status='aberto' AND due_date<$t", ("$t", t)),
            hoje = sum("status='aberto' AND due_date=$t", ("$t", t)), qtdHoje = cnt("status='aberto' AND due_date=$t", ("$t", t)),
            aVencer = sum("status='aberto' AND due_date>$t AND due_date<=$n", ("$t", t), ("$n", soon)),
            emAberto = sum("status='aberto'"),
            pagoNoMes = Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(COALESCE(paid_amount,amount)),0) FROM fin_entries WHERE kind=$k AND status='pago' AND paid_at>=$m",
                r => r.GetDouble(0), ("$k", kind), ("$m", mes)).First()),
        };
    }

    /// <summary>
    /// Counts and totals the open card receivables due today or earlier.
    /// </summary>
    public object CardsDue() {
        var r = db.Query("SELECT COUNT(*),COALESCE(SUM(amount),0) FROM fin_entries WHERE kind='receber' AND status='aberto' AND machine_id IS NOT NULL AND due_date<=$t",
            x => (x.GetInt32(0), Convert.ToDecimal(x.GetDouble(1))), ("$t", Today)).First();
        return new { qtd = r.Item1, valor = r.Item2 };
    }

    // ---------- validação e gravação ----------

    public string? Validate(FinReq r, bool create, string kind, out FinReq c) {
        // Works on a copy: the description is trimmed, a blank note becomes null, installments are
        // clamped (0 becomes 1, 100 becomes 60) and the amount is rounded to cents.
        c = r with {
            Description = r.Description?.Trim(),
            Note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim(),
            Installments = Math.Clamp(r.Installments, 1, 60),
            Amount = Math.Round(r.Amount, 2),
        };
        // The checks run in order and the first failure is returned.
        if (string.IsNullOrWhiteSpace(c.Description)) return "Informe a descrição.";
        if (c.Amount <= 0) return "Informe um valor maior que zero.";
        if (!DateTime.TryParse(c.DueDate, out _)) return "Informe o vencimento.";
        // A null or non-positive PersonId skips the existence check.
        if (c.PersonId is > 0 && db.Query("SELECT 1 FROM people WHERE id=$i", x => 1, ("$i", c.PersonId)).Count == 0) return "Pessoa não encontrada.";
        // The category must be active and of the same kind as the entry.
        if (c.CategoryId is > 0 && db.Query("SELECT 1 FROM fin_categories WHERE id=$i AND kind=$k AND active=1", x => 1, ("$i", c.CategoryId), ("$k", kind)).Count == 0)
            return "Categoria inválida para este tipo de lançamento.";
        if (create && c.Schedule is { Length: > 0 }) {
            if (c.Schedule.Length > 60) return "No máximo 60 parcelas.";
            if (c.Schedule.Any(x => !DateTime.TryParse(x.Due, out _))) return "Informe o vencimento de todas as parcelas.";
            if (c.Schedule.Any(x => x.Amount <= 0)) return "Todas as parcelas precisam ter valor maior que zero.";
            // Soma nos centavos: conta e parcelas têm que bater certo, senão o financeiro não fecha.
            var soma = Math.Round(c.Schedule.Sum(x => x.Amount), 2);
            // The 0.009 tolerance allows cent rounding. For 100.00, parcels of 33.33 + 33.33 +
            // 33.34 pass, while 3 × 33.33 = 99.99 fails.
            if (Math.Abs(soma - c.Amount) > 0.009m)
                return $"A soma das parcelas (R$ {soma.ToString("F2").Replace('.', ',')}) precisa ser igual ao valor da conta (R$ {c.Amount.ToString("F2").Replace('.', ',')}).";
            // With a schedule, the number of parcels overrides the Installments field.
            c = c with { Installments = c.Schedule.Length };
        } else c = c with { Schedule = null };
        return null;
    }

    // Categoria efetiva: a escolhida no formulário, ou a padrão do tipo de origem (venda/compra/taxa).
    long? CategoryFor(string kind, string refType, long? categoryId) {
        // An explicit positive category wins. Otherwise the system category is looked up by
        // refType, and null or other refTypes map to "outras".
        if (categoryId is > 0) return categoryId;
        string sys = refType == "venda" ? "venda" : refType == "compra" ? "compra" : refType == "taxa_cartao" ? "taxa_cartao" : "outras";
        // Gives null when no category row carries that sys value for this kind.
        return db.Query("SELECT id FROM fin_categories WHERE sys=$s AND kind=$k", x => x.GetInt64(0), ("$s", sys), ("$k", kind)).Select(id => (long?)id).FirstOrDefault();
    }

    // Gera N parcelas mensais a partir da data do 1º vencimento. Devolve os ids criados.
    public List<long> Create(string kind, long? personId, string description, decimal amount, string firstDue, int installments, string? note = null,
        string? refType = null, long? refId = null, string? user = null, long? categoryId = null) {
        installments = Math.Clamp(installments, 1, 60);
        // For 100.00 in 3 parcels: each = floor(3333.33…)/100 = 33.33, and first = 100 − 2 × 33.33
        // = 33.34, so the first parcel takes the leftover cents.
        var each = Math.Floor(amount / installments * 100) / 100m; // arredonda pra baixo; resíduo cai na 1ª parcela
        var first = amount - each * (installments - 1);
        var acertos = new (decimal Amount, string Due)[installments];
        // DateTime.Parse throws on text it cannot parse; unlike Validate, this returns no message.
        var due0 = DateTime.Parse(firstDue);
        for (int i = 0; i < installments; i++)
            acertos[i] = (i == 0 ? first : each, due0.AddMonths(i).ToString("yyyy-MM-dd"));
        return Insert(kind, personId, description, acertos, note, refType, refId, user, categoryId);
    }

    // Grava parcelas com valor e vencimento escolhidos (geradas com "Editar valores e vencimentos").
    public List<long> CreateSchedule(string kind, long? personId, string description, (decimal Amount, string Due)[] parcels, string? note = null,
        string? refType = null, long? refId = null, string? user = null, long? categoryId = null)
        => Insert(kind, personId, description, parcels.Take(60).Select(p => (p.Amount, DateTime.Parse(p.Due).ToString("yyyy-MM-dd"))).ToArray(),
            note, refType, refId, user, categoryId);

    /// <summary>
    /// Shared by Create and CreateSchedule: writes one row per parcel, already dated, and returns
    /// the ids in parcel order.
    /// </summary>
    List<long> Insert(string kind, long? personId, string description, (decimal Amount, string Due)[] parcels, string? note,
        string? refType, long? refId, string? user, long? categoryId) {
        // The category is resolved once and used for every parcel.
        long? cat = CategoryFor(kind, refType, categoryId);
        var ids = new List<long>();
        for (int i = 0; i < parcels.Length; i++) {
            // inst_no counts from 1 and inst_total is the parcel count. A non-positive personId is
            // stored as NULL.
            db.Execute("INSERT INTO fin_entries(kind,person_id,description,amount,due_date,note,ref_type,ref_id,inst_no,inst_total,created_by,category_id) VALUES($k,$p,$d,$a,$due,$n,$rt,$ri,$no,$tot,$u,$cat)",
                ("$k", kind), ("$p", personId is > 0 ? personId : null), ("$d", description), ("$a", (double)parcels[i].Amount), ("$due", parcels[i].Due), ("$n", note),
                ("$rt", refType), ("$ri", refId), ("$no", i + 1), ("$tot", parcels.Length), ("$u", user), ("$cat", cat));
            // last_insert_rowid is read straight after each INSERT, before the next one replaces
            // it.
            ids.Add(db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First());
        }
        return ids;
    }

    /// <summary>
    /// Only open entries can be edited. Kind, status and installment numbering are left untouched.
    /// </summary>
    public string? Update(FinRow cur, FinReq r) {
        if (cur.Status != "aberto") return "Só lançamentos em aberto podem ser editados. Estorne o pagamento primeiro.";
        // A null category keeps the current one through COALESCE. DueDate must parse or
        // DateTime.Parse throws.
        db.Execute("UPDATE fin_entries SET person_id=$p,description=$d,amount=$a,due_date=$due,note=$n,category_id=COALESCE($cat,category_id) WHERE id=$i",
            ("$p", r.PersonId is > 0 ? r.PersonId : null), ("$d", r.Description), ("$a", (double)r.Amount), ("$due", DateTime.Parse(r.DueDate).ToString("yyyy-MM-dd")), ("$n", r.Note),
            ("$cat", r.CategoryId is > 0 ? r.CategoryId : null), ("$i", cur.Id));
        return null;
    }

    // Troca só a categoria, inclusive em lançamentos gerados pelo sistema (venda/compra).
    public string? SetCategory(FinRow cur, long categoryId) {
        // Open and paid entries can be recategorized, cancelled ones cannot.
        if (cur.Status == "cancelado") return "Lançamento cancelado.";
        // A taxa do cartão é sempre "Taxas de cartão". Aqui não dá pra mudar o que o sistema cravou.
        if (cur.RefType == "taxa_cartao") return "A taxa de cartão é lançada pelo sistema e fica sempre em Taxas de cartão.";
        // The same rule as Validate: the category must be active and match the entry's kind.
        if (db.Query("SELECT 1 FROM fin_categories WHERE id=$i AND kind=$k AND active=1", x => 1, ("$i", categoryId), ("$k", cur.Kind)).Count == 0)
            return "Categoria inválida para este tipo de lançamento.";
        db.Execute("UPDATE fin_entries SET category_id=$c WHERE id=$i", ("$c", categoryId), ("$i", cur.Id));
        return null;
    }

    // O caixa da conta já foi fechado neste dia? Ninguém mexe depois disso.
    public bool ClosedDay(long? accountId, string? day) => accountId > 0 && day != null && db.Query("SELECT 1 FROM cash_closings WHERE account_id=$a AND day=$d AND reopened_at IS NULL", x => 1, ("$a", accountId), ("$d", day)).Count > 0;
    /// <summary>
    /// The day is shown as dd/MM/yyyy. If the account isn't found, the name in the message is left
    /// blank.
    /// </summary>
    public string ClosedMsg(long? accountId, string day) => $"O caixa de {DateTime.Parse(day):dd/MM/yyyy} da conta {Account(accountId.GetValueOrDefault())?.Name} já foi fechado. Reabra o fechamento em Financeiro → Fechamento de caixa para mexer nesse dia.";

    // Conta padrão ao lançar pagamento/recebimento avulso: a 1ª conta ativa.
    public long DefaultAccountId() => db.Query("SELECT id FROM fin_accounts WHERE active=1 ORDER BY id LIMIT 1", x => x.GetInt64(0)).FirstOrDefault();

    // Baixa. O valor de fato (a maquininha desconta taxa) é lançado como entrada separada, em Financeiro → Conciliar cartões.
    public string? Pay(FinRow cur, PayReq r) {
        // Checks run in this order, and nothing is written unless all of them pass.
        if (cur.Status != "aberto") return "Este lançamento não está em aberto.";
        // Card entries are settled by reconciliation, which sets batch_id; they are refused here.
        if (cur.MachineId is not null) return "Recebimento de cartão é baixado em Financeiro → Conciliar cartões, informando o valor que a maquininha depositou.";
        // A blank date means today. A future date is refused, comparing calendar days only.
        var at = string.IsNullOrWhiteSpace(r.PaidAt) ? Today : r.PaidAt!;
        if (!DateTime.TryParse(at, out var atDate)) return "Data inválida.";
        if (atDate.Date > DateTime.Now.Date) return "A data do pagamento não pode ser no futuro.";
        // With no amount given, the full amount is used. Partial and larger amounts are accepted
        // as given.
        decimal paid = r.Amount ?? cur.Amount;
        if (paid <= 0) return "Informe o valor pago.";
        string method = Methods.Contains(r.Method) ? r.Method! : "outro";
        // Uses the chosen account, or else the active account with the lowest id. With no active
        // account FirstOrDefault gives 0, and the check below rejects it.
        var acct = cur.MachineId is null ? (r.AccountId > 0 ? r.AccountId : db.Query("SELECT id FROM fin_accounts WHERE active=1 ORDER BY id LIMIT 1", x => x.GetInt64(0)).FirstOrDefault()) : null;
        if (db.Query("SELECT 1 FROM fin_accounts WHERE id=$i AND active=1", x => 1, ("$i", acct)).Count == 0)
            return "Escolha a conta ou caixa. Cadastre em Financeiro → Contas e caixas.";
        // A payment cannot land on a day whose cash closing is still in force for that account.
        if (ClosedDay(acct, atDate.ToString("yyyy-MM-dd"))) return ClosedMsg(acct, atDate.ToString("yyyy-MM-dd"));
        // The paid amount is rounded to cents. An existing note is replaced only when a non-blank
        // one is sent.
        db.Execute("UPDATE fin_entries SET status='pago',paid_at=$at,paid_amount=$a,method=$m,account_id=$ac,note=COALESCE($n,note) WHERE id=$i",
            ("$ac", acct), ("$at", atDate.ToString("yyyy-MM-dd")), ("$a", (double)Math.Round(paid, 2)), ("$m", method), ("$n", string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim()), ("$i", cur.Id));
        return null;
    }

    /// <summary>
    /// Undoes a manual payment only. Payments made through receipts or card reconciliation are sent
    /// back to their own screens.
    /// </summary>
    public string? Unpay(FinRow cur) {
        if (cur.Status != "pago") return "Este lançamento não está pago.";
        // receipt_id isn't part of Sel, so it is read here with a separate query.
        var rcptId = db.Query("SELECT receipt_id FROM fin_entries WHERE id=$i AND receipt_id IS NOT NULL", x => x.GetInt64(0), ("$i", cur.Id)).FirstOrDefault();
        if (rcptId > 0) return $"Esta baixa veio de um recebimento de fiado (recibo nº {rcptId}): desfaça pelo recibo, em Vendas → Fiado.";
        if (cur.BatchId is not null) return "Esta baixa faz parte de uma conciliação de cartão: desfaça a conciliação em Financeiro → Conciliar cartões.";
        // The closed-day check uses the account and date the entry was paid with. ClosedDay is
        // false when either is missing.
        if (ClosedDay(cur.AccountId, cur.PaidAt)) return ClosedMsg(cur.AccountId, cur.PaidAt);
        // Clears every payment field but keeps the note, which Pay may have changed.
        db.Execute("UPDATE fin_entries SET status='aberto',paid_at=NULL,paid_amount=NULL,method=NULL,account_id=NULL WHERE id=$i", ("$i", cur.Id));
        return null;
    }

    /// <summary>
    /// Only open entries can be cancelled; a paid entry has to go through Unpay first.
    /// </summary>
    public string? Cancel(FinRow cur) {
        if (cur.Status != "aberto") return "Só lançamentos em aberto podem ser cancelados.";
        db.Execute("UPDATE fin_entries SET status='cancelado' WHERE id=$i", ("$i", cur.Id));
        return null;
    }

    // ---------- categorias ----------

    static CategoryRow CatMap(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.GetString(2), S(r, 3), r.GetInt32(4) == 1, r.GetInt32(5));
    /// <summary>
    /// The last column counts the entries of any status that use the category. It feeds Uses in
    /// DeleteCategory.
    /// </summary>
    const string CatSel = "SELECT c.id,c.name,c.kind,c.sys,c.active,(SELECT COUNT(*) FROM fin_entries f WHERE f.category_id=c.id) FROM fin_categories c";

    /// <summary>
    /// Any kind other than "pagar" or "receber" lists both kinds. "receber" sorts before "pagar",
    /// the 'outras' category goes last within each kind (NULL sys sorts first in SQLite), then
    /// names sort ignoring case.
    /// </summary>
    public List<CategoryRow> Categories(string? kind = null, bool onlyActive = false)
        => db.Query($"{CatSel} WHERE 1=1 {(kind is "pagar" or "receber" ? "AND c.kind=$k" : "")} {(onlyActive ? "AND c.active=1" : "")} ORDER BY c.kind DESC, (c.sys='outras'), c.name COLLATE NOCASE",
            CatMap, kind is "pagar" or "receber" ? new (string, object?)[] { ("$k", kind) } : Array.Empty<(string, object?)>());

    /// <summary>
    /// Returns null when the id doesn't exist.
    /// </summary>
    public CategoryRow? Category(long id) => db.Query(CatSel + " WHERE c.id=$i", CatMap, ("$i", id)).FirstOrDefault();

    public string? ValidateCategory(CategoryReq r, long? id, out CategoryReq c) {
        var cur = id is { } ci ? Category(ci) : null;
        // When editing, the stored kind wins, so a category can never change kind.
        c = r with { Name = r.Name?.Trim(), Kind = cur?.Kind ?? r.Kind };
        if (string.IsNullOrWhiteSpace(c.Name)) return "Informe o nome da categoria.";
        if (c.Kind is not ("pagar" or "receber")) return "Informe se é de receita (a receber) ou de despesa (a pagar).";
        // Names must be unique within a kind, ignoring case.
        var dupe = db.Query("SELECT id FROM fin_categories WHERE kind=$k AND name=$n COLLATE NOCASE", x => x.GetInt64(0), ("$k", c.Kind), ("$n", c.Name)).FirstOrDefault();
        // On create id is null, so any match counts as a duplicate. On edit, the category's own
        // row is allowed.
        if (dupe != 0 && dupe != id) return "Já existe uma categoria com esse nome.";
        // A category with a sys value cannot be deactivated.
        if (cur?.Sys != null && !c.Active) return "Esta categoria é usada pelo sistema e não pode ser desativada.";
        return null;
    }

    /// <summary>
    /// Writes only name and kind, and returns the new id.
    /// </summary>
    public long CreateCategory(CategoryReq r) {
        db.Execute("INSERT INTO fin_categories(name,kind) VALUES($n,$k)", ("$n", r.Name), ("$k", r.Kind));
        return db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
    }

    /// <summary>
    /// Only an explicit false deactivates, and a null Active is saved as active. Kind isn't changed
    /// here.
    /// </summary>
    public void UpdateCategory(long id, CategoryReq r) => db.Execute("UPDATE fin_categories SET name=$n,active=$a WHERE id=$i", ("$n", r.Name), ("$a", r.Active == false ? 0 : 1), ("$i", id));

    /// <summary>
    /// Uses the counts stored in the CategoryRow passed in, so that row should be read just before
    /// calling this.
    /// </summary>
    public string? DeleteCategory(CategoryRow c) {
        if (c.Sys != null) return "Esta categoria é usada pelo sistema e não pode ser excluída.";
        if (c.Uses > 0) return $"Esta categoria tem {c.Uses} lançamento(s). Desative-a em vez de excluir, ou mova os lançamentos para outra categoria.";
        db.Execute("DELETE FROM fin_categories WHERE id=$i", ("$i", c.Id));
        return null;
    }

    // ---------- contas e caixas ----------

    static AccountRow AccMap(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.GetString(2), Convert.ToDecimal(r.GetDouble(3)), r.GetString(4), r.GetInt32(5) == 1, Convert.ToDecimal(r.GetDouble(6)));

    // Saldo = inicial + entradas pagas − saídas pagas (+ entradas de transferências, − saídas).
    const string AccSel =
        "SELECT a.id,a.name,a.kind,a.initial_balance,a.color,a.active,\n" +
        "        a.initial_balance + COALESCE((SELECT SUM(CASE f.kind WHEN 'receber' THEN COALESCE(f.paid_amount,f.amount) ELSE -COALESCE(f.paid_amount,f.amount) END) FROM fin_entries f WHERE f.account_id=a.id AND f.status='pago'),0)\n" +
        "        + COALESCE((SELECT SUM(t.amount) FROM fin_transfers t WHERE t.to_id=a.id AND t.undone_at IS NULL),0) - COALESCE((SELECT SUM(t.amount) FROM fin_transfers t WHERE t.from_id=a.id AND t.undone_at IS NULL),0) FROM fin_accounts a";

    /// <summary>
    /// Active accounts come first, then accounts sort by id.
    /// </summary>
    public List<AccountRow> Accounts() => db.Query(AccSel + " ORDER BY a.active DESC, a.id", AccMap);

    /// <summary>
    /// Returns null when the id doesn't exist.
    /// </summary>
    public AccountRow? Account(long id) => db.Query(AccSel + " WHERE a.id=$i", AccMap, ("$i", id)).FirstOrDefault();

    public string? ValidateAccount(AccountReq r, long? id, out AccountReq c) {
        // Any color that isn't #RRGGBB falls back to the default.
        var color = Regex.IsMatch(r.Color ?? "", "^#[0-9a-fA-F]{6}$") ? r.Color! : "#0a8f82";
        // An unknown kind becomes "caixa", and the initial balance is rounded to cents.
        c = r with { Name = r.Name?.Trim(), Kind = r.Kind is "banco" or "carteira" ? r.Kind! : "caixa", InitialBalance = Math.Round(r.InitialBalance, 2), Color = color };
        if (string.IsNullOrWhiteSpace(c.Name)) return "Informe o nome da conta.";
        // Account names must be unique across all accounts, ignoring case.
        var dupe = db.Query("SELECT id FROM fin_accounts WHERE name=$n COLLATE NOCASE", x => x.GetInt64(0), ("$n", c.Name)).FirstOrDefault();
        if (dupe != 0 && dupe != id) return "Já existe uma conta com esse nome.";
        // On edit, any Active other than true (null included) is treated as deactivating. That is
        // refused when no other active account exists.
        if (id is { } k && c.Active != true && db.Query("SELECT COUNT(*) FROM fin_accounts WHERE active=1 AND id<>$i", r2 => r2.GetInt32(0), ("$i", k)).First() == 0)
            return "Precisa existir ao menos uma conta ativa.";
        return null;
    }

    /// <summary>
    /// New accounts are always created active.
    /// </summary>
    public long CreateAccount(AccountReq r) {
        db.Execute("INSERT INTO fin_accounts(name,kind,initial_balance,color,active) VALUES($n,$k,$b,$c,1)", ("$n", r.Name), ("$k", r.Kind), ("$b", (double)r.InitialBalance), ("$c", r.Color));
        return db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
    }

    /// <summary>
    /// A null Active is saved as 1 here.
    /// </summary>
    public void UpdateAccount(long id, AccountReq r) => db.Execute("UPDATE fin_accounts SET name=$n,kind=$k,initial_balance=$b,color=$c,active=$a WHERE id=$i",
        ("$n", r.Name), ("$k", r.Kind), ("$b", (double)r.InitialBalance), ("$c", r.Color), ("$a", r.Active == false ? 0 : 1), ("$i", id));

    // Visão do período: saldo de hoje (todas as contas), dias com movimento previsto, e comparação com o período anterior.
    public object Overview(string? month) {
        // Builds one row per day of the chosen month. Past days are rebuilt backwards from today's
        // balance; today and later days are projected forwards from open entries.
        var hoje = DateTime.Now.Date;
        string F(DateTime d) => d.ToString("yyyy-MM-dd");
        // month is expected as yyyy-MM. Null or unparsable text falls back to the current month.
        var first = DateTime.TryParse(month + "-01", out var m) ? new DateTime(m.Year, m.Month, 1) : new DateTime(hoje.Year, hoje.Month, 1);
        var last = first.AddMonths(1).AddDays(-1);
        var contas = Accounts();
        // Today's balance adds up every account returned by Accounts, inactive ones included.
        decimal saldoHoje = contas.Sum(a => a.Balance);

        // Pagos desde o início do mês e abertos até o fim dele: o gráfico volta e avança a partir do *hoje*.
        var pagos = db.Query("SELECT kind,paid_at,COALESCE(paid_amount,amount) FROM fin_entries WHERE status='pago' AND paid_at>=$f",
            r => (kind: r.GetString(0), day: r.GetString(1), val: Convert.ToDecimal(r.GetDouble(2))), ("$f", F(first)));
        // Includes open entries overdue from earlier months. Estimated card fees are subtracted so
        // receivables count at their net value.
        var abertos = db.Query("SELECT kind,due_date,amount - COALESCE(fee_estimate,0) FROM fin_entries WHERE status='aberto' AND due_date<=$l",
            r => (kind: r.GetString(0), day: r.GetString(1), val: Convert.ToDecimal(r.GetDouble(2))), ("$l", F(last)));

        var dias = new List<object>();
        for (var d = first; d <= last; d = d.AddDays(1)) {
            var ds = F(d);
            decimal saldoDia, rec, pag;
            // Past day: today's balance minus receipts after ds plus payments after ds. With 1000
            // today, 200 received and 50 paid afterwards, the day closes at 850.
            if (d < hoje) {
                // Volta no tempo: tira o que entrou depois e desfaz o que saiu depois de `ds`.
                decimal depois = saldoHoje - pagos.Where(p => p.kind == "receber" && string.CompareOrdinal(p.day, ds) > 0).Sum(p => p.val)
                    + pagos.Where(p => p.kind == "pagar" && string.CompareOrdinal(p.day, ds) > 0).Sum(p => p.val);
                saldoDia = depois;
                rec = pagos.Where(p => p.kind == "receber" && p.day == ds).Sum(p => p.val);
                pag = pagos.Where(p => p.kind == "pagar" && p.day == ds).Sum(p => p.val);
            } else {
                // Today and later: every open entry due up to ds is added, overdue ones included,
                // so they all show from today on. With 1000 today, 300 to receive and 120 to pay
                // by ds, the balance is 1180.
                decimal aFrente = abertos.Where(o => o.kind == "receber" && string.CompareOrdinal(o.day, ds) <= 0).Sum(o => o.val)
                    - abertos.Where(o => o.kind == "pagar" && string.CompareOrdinal(o.day, ds) <= 0).Sum(o => o.val);
                saldoDia = saldoHoje + aFrente;
                rec = abertos.Where(o => o.kind == "receber" && o.day == ds).Sum(o => o.val);
                pag = abertos.Where(o => o.kind == "pagar" && o.day == ds).Sum(o => o.val);
            }
            // passado lets the chart tell rebuilt days from projected ones.
            dias.Add(new { day = ds, saldo = saldoDia, receber = rec, pagar = pag, passado = d < hoje });
        }

        string inicio = F(first), fim = F(last);
        // prev0 and prevFim are the first and last day of the previous month.
        var prev0 = first.AddMonths(-1);
        // Comparação é sobre o que *entrou de fato* (pago), contra quanto *estava marcado pra entrar* (vencimento).
        var prevFim = F(first.AddDays(-1));

        // BETWEEN is inclusive on both date strings. aReceber and aPagar count every non-cancelled
        // entry due in the month at face amount, paid or not. categorias groups all entries by
        // kind and category, with real paid in the month and prev due in it; rows where both are
        // zero are dropped.
        return new {
            mes = first.ToString("yyyy-MM"), hoje = F(hoje),
            contas, saldoHoje, dias,
            recebidoMes = Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(COALESCE(paid_amount,amount)),0) FROM fin_entries WHERE kind='receber' AND status='pago' AND paid_at BETWEEN $a AND $b", r => r.GetDouble(0), ("$a", inicio), ("$b", fim)).First()),
            pagoMes = Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(COALESCE(paid_amount,amount)),0) FROM fin_entries WHERE kind='pagar' AND status='pago' AND paid_at BETWEEN $a AND $b", r => r.GetDouble(0), ("$a", inicio), ("$b", fim)).First()),
            recebidoAnterior = Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(COALESCE(paid_amount,amount)),0) FROM fin_entries WHERE kind='receber' AND status='pago' AND paid_at BETWEEN $a AND $b", r => r.GetDouble(0), ("$a", F(prev0)), ("$b", prevFim)).First()),
            pagoAnterior = Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(COALESCE(paid_amount,amount)),0) FROM fin_entries WHERE kind='pagar' AND status='pago' AND paid_at BETWEEN $a AND $b", r => r.GetDouble(0), ("$a", F(prev0)), ("$b", prevFim)).First()),
            aReceber = Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(amount),0) FROM fin_entries WHERE kind='receber' AND status<>'cancelado' AND due_date BETWEEN $a AND $b", r => r.GetDouble(0), ("$a", inicio), ("$b", fim)).First()),
            aPagar = Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(amount),0) FROM fin_entries WHERE kind='pagar' AND status<>'cancelado' AND due_date BETWEEN $a AND $b", r => r.GetDouble(0), ("$a", inicio), ("$b", fim)).First()),
            pagarAberto = Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(amount),0) FROM fin_entries WHERE kind='pagar' AND status='aberto' AND due_date BETWEEN $a AND $b", r => r.GetDouble(0), ("$a", inicio), ("$b", fim)).First()),
            receberAberto = Convert.ToDecimal(db.Query("SELECT COALESCE(SUM(amount),0) FROM fin_entries WHERE kind='receber' AND status='aberto' AND due_date BETWEEN $a AND $b", r => r.GetDouble(0), ("$a", inicio), ("$b", fim)).First()),
            aVencerPagar = Summary("pagar"), aVencerReceber = Summary("receber"),
            // O que mais anda no mês, por categoria — o que mais pesa pra onde (e pra receber).
            categorias = db.Query("SELECT f.kind, COALESCE(c.name,'Sem categoria'), COALESCE(SUM(CASE WHEN f.status='pago' AND f.paid_at BETWEEN $a AND $b THEN COALESCE(f.paid_amount,f.amount) ELSE 0 END),0), COALESCE(SUM(CASE WHEN f.status<>'cancelado' AND f.due_date BETWEEN $a AND $b THEN f.amount ELSE 0 END),0) FROM fin_entries f LEFT JOIN fin_categories c ON c.id=f.category_id GROUP BY f.kind, c.id ORDER BY 3 DESC, 4 DESC",
                r => new { kind = r.GetString(0), nome = r.GetString(1), real = Convert.ToDecimal(r.GetDouble(2)), prev = Convert.ToDecimal(r.GetDouble(3)) }, ("$a", inicio), ("$b", fim)).Where(x => x.real > 0 || x.prev > 0).ToList(),
        };
    }
}
}
