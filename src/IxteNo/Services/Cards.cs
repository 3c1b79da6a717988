/*
 * Keeps a registry of card machines, each with a fee and settlement days for debit, one-shot
 * credit and installment sales, and reconciles open card receivables in batches. Settle checks the
 * open receivables it reads through Finance against one credited amount and marks each one paid at
 * its full gross value. It then books the gross-minus-credited difference as a paid fee payable
 * linked to a new card_batches row. Undo uses that batch_id to reopen the receivables and cancel
 * the fee. Settle and Undo both refuse a date that Finance reports as closed for the account.
 */
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

// Maquininhas de cartão: cadastro, taxas, previsão e conciliação em lote (uma linha no extrato
// = muitas vendas). A diferença entre bruto e creditado vira lançamento de taxa no Financeiro.
public class Cards(Database db, Finance finance)
{
    const string Sel = "SELECT m.id,m.name,m.account_id,a.name,m.debit_fee,m.debit_days,m.credit_fee,m.credit_days,m.inst_fee,m.inst_days,m.active" +
                       " FROM card_machines m JOIN fin_accounts a ON a.id=m.account_id";
    /// <summary>
    /// Fees and money are stored as REAL, so they are read as double and converted to decimal;
    /// writes cast them back to double.
    /// </summary>
    static decimal M(SqliteDataReader r, int i) => Convert.ToDecimal(r.GetDouble(i));
    /// <summary>
    /// The column positions follow the select list in Sel; active is stored as the integer 1 or 0.
    /// </summary>
    static MachineRow Map(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetString(3), M(r, 4), r.GetInt32(5), M(r, 6), r.GetInt32(7), M(r, 8), r.GetInt32(9), r.GetInt32(10) == 1);

    /// <summary>
    /// Active machines sort first (1 before 0), then by name ignoring case.
    /// </summary>
    public List<MachineRow> Machines() => db.Query($"{Sel} ORDER BY m.active DESC, m.name COLLATE NOCASE", Map);
    public MachineRow? Machine(long id) => db.Query($"{Sel} WHERE m.id=$i", Map, ("$i", id)).FirstOrDefault();

    /// <summary>
    /// Returns an error message, or null when valid. The out value holds the trimmed name and fees
    /// rounded to 2 places, so callers should save it rather than the original request. Checks run
    /// on the rounded values, so 30.004 becomes 30.00 and passes.
    /// </summary>
    public string? Validate(MachineReq r, long? id, out MachineReq clean)
    {
        clean = r with
        {
            Name = r.Name?.Trim(),
            DebitFee = Math.Round(r.DebitFee, 2), CreditFee = Math.Round(r.CreditFee, 2), InstFee = Math.Round(r.InstFee, 2)
        };
        if (string.IsNullOrWhiteSpace(clean.Name)) return "Informe o nome da maquininha.";
        var acc = finance.Account(clean.AccountId);
        if (acc is null || !acc.Active) return "Escolha a conta onde a maquininha deposita.";
        if (new[] { clean.DebitFee, clean.CreditFee, clean.InstFee }.Any(x => x < 0 || x > 30)) return "Taxa deve ficar entre 0% e 30%.";
        if (new[] { clean.DebitDays, clean.CreditDays, clean.InstDays }.Any(x => x < 0 || x > 120)) return "Prazo de recebimento deve ficar entre 0 e 120 dias.";
        // FirstOrDefault on a long yields 0 when no name matches, so 0 means no duplicate. When
        // editing, the machine's own id is not counted as a clash; when creating, id is null and
        // any match fails.
        var dup = db.Query("SELECT id FROM card_machines WHERE name=$n COLLATE NOCASE", r => r.GetInt64(0), ("$n", clean.Name)).FirstOrDefault();
        if (dup != 0 && dup != id) return "Já existe uma maquininha com esse nome.";
        return null;
    }

    /// <summary>
    /// Create and Update share this parameter set, and Update appends $i for its WHERE clause.
    /// </summary>
    static (string, object?)[] P(MachineReq r) =>
    [
        ("$n", r.Name), ("$ac", r.AccountId),
        ("$df", (double)r.DebitFee), ("$dd", r.DebitDays),
        ("$cf", (double)r.CreditFee), ("$cd", r.CreditDays),
        ("$if", (double)r.InstFee), ("$id", r.InstDays),
        ("$a", r.Active ? 1 : 0)
    ];

    public long Create(MachineReq r)
    {
        db.Execute("INSERT INTO card_machines(name,account_id,debit_fee,debit_days,credit_fee,credit_days,inst_fee,inst_days,active) VALUES($n,$ac,$df,$dd,$cf,$cd,$if,$id,$a)", P(r));
        // Returns the rowid that SQLite generated for the insert.
        return db.Query("SELECT last_insert_rowid()", r => r.GetInt64(0)).First();
    }

    public void Update(long id, MachineReq r)
        => db.Execute("UPDATE card_machines SET name=$n,account_id=$ac,debit_fee=$df,debit_days=$dd,credit_fee=$cf,credit_days=$cd,inst_fee=$if,inst_days=$id,active=$a WHERE id=$i", [.. P(r), ("$i", id)]);

    // taxa/prazo da venda conforme o formato
    public static (decimal fee, int days) Plan(MachineRow m, string kind, int installments)
        => kind == "debito" ? (m.DebitFee, m.DebitDays)
         : installments <= 1 ? (m.CreditFee, m.CreditDays)
         : (m.InstFee, m.InstDays);

    // pendente por maquininha (null = geral): soma dos brutos + líquido previsto
    public (List<FinRow> rows, decimal gross, decimal liquid) Pending(long? machine)
    {
        var rows = finance.CardEntries(machine, "aberto");
        // The expected net treats a missing fee estimate as zero fee, so 100.00 with an estimate
        // of 2.50 gives 97.50.
        return (rows, rows.Sum(x => x.Amount), rows.Sum(x => x.Amount - (x.FeeEstimate ?? 0m)));
    }

    public List<BatchRow> Batches() => db.Query(
        @"SELECT b.id,b.at,b.paid_at,a.name,b.gross,b.credited,b.fee,b.note,b.created_by,b.undone_at,(SELECT COUNT(*) FROM fin_entries f WHERE f.batch_id=b.id AND f.kind='receber')
        FROM card_batches b JOIN fin_accounts a ON a.id=b.account_id ORDER BY b.id DESC LIMIT 30", r => new BatchRow(
            r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), M(r, 4), M(r, 5), M(r, 6),
            r.IsDBNull(7) ? null : r.GetString(7), r.IsDBNull(8) ? null : r.GetString(8),
            r.IsDBNull(9) ? null : r.GetString(9), r.GetInt32(10)));

    // Concilia um extrato agrupado (tudo de uma vez OU dia que caiu). Retorna erro ou null.
    public string? Settle(SettleReq r, string user, out long batchId)
    {
        batchId = 0;
        // A null id list becomes empty, and duplicate ids are removed so no entry is counted twice
        // in the gross.
        var ids = (r.Ids ?? []).Distinct().ToArray();
        if (ids.Length == 0) return "Marque pelo menos um recebimento de cartão.";
        var rows = ids.Select(finance.Get).ToList();
        // Every id is re-read and must still be an open card receivable, so a stale screen cannot
        // settle something already paid.
        if (rows.Any(x => x is null || x.Kind != "receber" || x.Status != "aberto" || x.MachineId is null))
            return "Há um lançamento que não está mais em aberto ou não é de cartão. Atualize a tela.";
        // Sorting by due date and then id decides which entry's machine supplies the default
        // account.
        var ordered = rows.Select(x => x!).OrderBy(x => x.DueDate).ThenBy(x => x.Id).ToList();

        var gross = ordered.Sum(x => x.Amount);
        var credited = Math.Round(r.Credited, 2);
        if (credited <= 0) return "Informe o valor que caiu na conta.";
        // Capping credited at gross keeps the fee from going negative.
        if (credited > gross) return $"O valor creditado não pode ser maior que o total bruto das vendas ({gross:0.00}).";

        // A blank date means today. Any parsed date is stored as yyyy-MM-dd.
        var paid = string.IsNullOrWhiteSpace(r.PaidAt) ? DateTime.Now.ToString("yyyy-MM-dd") : r.PaidAt!;
        if (!DateTime.TryParse(paid, out var pd)) return "Data inválida.";
        if (pd.Date > DateTime.Now.Date) return "A data do crédito não pode ser no futuro.";
        paid = pd.ToString("yyyy-MM-dd");

        // A positive AccountId in the request wins; otherwise the account of the first sorted
        // entry's machine is used.
        var accountId = r.AccountId is > 0 ? r.AccountId.Value : Machine(ordered[0].MachineId!.Value)!.AccountId;
        var acc = finance.Account(accountId);
        if (acc is null || !acc.Active) return "Escolha a conta onde o dinheiro entrou.";
        if (finance.ClosedDay(accountId, paid)) return finance.ClosedMsg(accountId, paid)!;

        // For example, a gross of 300.00 with 291.30 credited gives a fee of 8.70.
        var taxAmount = Math.Round(gross - credited, 2);

        db.Execute("INSERT INTO card_batches(paid_at,account_id,gross,credited,fee,note,created_by) VALUES($p,$a,$g,$c,$f,$n,$u)",
            ("$p", paid), ("$a", accountId), ("$g", (double)gross), ("$c", (double)credited), ("$f", (double)taxAmount), ("$n", string.IsNullOrWhiteSpace(r.Note) ? null : r.Note!.Trim()), ("$u", user));
        batchId = db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();

        // Each receivable is marked paid at its own full amount; the fee is not spread across the
        // entries.
        foreach (var e in ordered)
            db.Execute("UPDATE fin_entries SET status='pago',paid_at=$p,paid_amount=$a,method='cartao',account_id=$ac,batch_id=$b WHERE id=$i",
                ("$p", paid), ("$a", (double)e.Amount), ("$ac", accountId), ("$b", batchId), ("$i", e.Id));

        // When credited equals gross, no fee entry is created.
        if (taxAmount > 0)
        {
            // The fee description names every distinct machine in the batch.
            var who = string.Join(", ", ordered.Select(e => e.Machine).Where(n => n is not null).Distinct());
            // taxa ligada ao lote (ref_id=batch_id)
            db.Execute("INSERT INTO fin_entries(kind,description,amount,due_date,status,paid_at,paid_amount,method,account_id,ref_type,ref_id,batch_id,created_by,category_id) " +
                       "VALUES('pagar',$d,$a,$p,'pago',$p,$a,'cartao',$ac,'taxa_cartao',$b,$b,$u,(SELECT id FROM fin_categories WHERE sys='taxa_cartao'))",
                ("$d", $"Taxa de cartão — {who} ({ordered.Count} recebimento(s))"), ("$a", (double)taxAmount), ("$p", paid), ("$ac", accountId), ("$b", batchId), ("$u", user));
        }
        return null;
    }

    // Desfaz uma conciliação: volta os recebimentos para "em aberto" e cancela a taxa lançada.
    public string? Undo(long batchId)
    {
        // Yields "" for a batch not yet undone and null when no row exists.
        var b = db.Query("SELECT undone_at FROM card_batches WHERE id=$i", r => r.IsDBNull(0) ? "" : r.GetString(0), ("$i", batchId)).FirstOrDefault();
        if (b is null) return "Conciliação não encontrada.";
        if (b != "") return "Esta conciliação já foi desfeita.";
        var (acc, paid) = db.Query("SELECT account_id,paid_at FROM card_batches WHERE id=$i", r => (r.GetInt64(0), r.GetString(1)), ("$i", batchId)).First();
        // The closed-day check uses the account and date recorded on the batch.
        if (finance.ClosedDay(acc, paid)) return finance.ClosedMsg(acc, paid)!;
        db.Execute("UPDATE fin_entries SET status='aberto',paid_at=NULL,paid_amount=NULL,method=NULL,account_id=NULL,batch_id=NULL WHERE batch_id=$b AND kind='receber'", ("$b", batchId));
        // The fee entry is cancelled rather than deleted, and undone_at blocks a second undo.
        db.Execute("UPDATE fin_entries SET status='cancelado' WHERE batch_id=$b AND kind='pagar'", ("$b", batchId));
        db.Execute("UPDATE card_batches SET undone_at=datetime('now','localtime') WHERE id=$i", ("$i", batchId));
        return null;
    }
}
