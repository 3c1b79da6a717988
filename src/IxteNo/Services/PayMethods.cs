/*
 * Manages the payment methods offered at a sale, each tied to a finance account (dinheiro, pix,
 * transferencia, boleto), a card machine (debito, credito) or nothing (prazo). Validate trims a
 * request, clears its links and restores only the link that fits the kind, checking it through
 * Finance and Cards lookups. Create and Update write whatever request they get, with no checks of
 * their own. AutoForMachine and AutoForAccount add default methods through TryAdd, which skips
 * names already taken. Delete refuses methods already used in sales, and Move reorders rows by
 * exchanging sort values with the neighbour in List order.
 */
namespace IxteNo.Services;

/// <summary>Uma forma de pagamento, já com o nome da conta/máquina e quantas vendas a usaram.</summary>
public record PayMethodRow(long Id, string Name, string Kind, long? AccountId, string? Account, string? AccountKind,
    long? MachineId, string? Machine, bool Active, int Sort, int Uses);

public record PayMethodReq(string Name, string Kind, long? AccountId, long? MachineId, bool Active = true);

/// <summary>Formas de recebimento em venda — amarradas a uma conta do financeiro ou a uma maquininha.</summary>
public class PayMethods
{
    public static readonly string[] Kinds = ["dinheiro", "pix", "transferencia", "boleto", "debito", "credito", "prazo"];

    /// <summary>
    /// Unknown codes come back unchanged, so a label is always produced.
    /// </summary>
    public static string KindLabel(string k) => k switch
    {
        "dinheiro" => "Dinheiro", "pix" => "Pix", "transferencia" => "Transferência", "boleto" => "Boleto",
        "debito" => "Cartão de débito", "credito" => "Cartão de crédito", "prazo" => "A prazo (fiado)", _ => k,
    };

    private readonly Database db;
    private readonly Finance finance;
    private readonly Cards cards;

    public PayMethods(Database db, Finance finance, Cards cards)
    {
        this.db = db;
        this.finance = finance;
        this.cards = cards;
    }

    /// <summary>
    /// Map reads these columns by position 0–10, so any change here must be mirrored there. The
    /// LEFT JOINs keep unlinked methods, whose account and machine fields come back null. The last
    /// column counts the sale_payments rows for the method and becomes Uses.
    /// </summary>
    private const string Sel =
        "SELECT m.id,m.name,m.kind,m.account_id,a.name,a.kind,m.machine_id,c.name,m.active,m.sort,(SELECT COUNT(*) FROM sale_payments p WHERE p.method_id=m.id)\n" +
        "        FROM pay_methods m LEFT JOIN fin_accounts a ON a.id=m.account_id LEFT JOIN card_machines c ON c.id=m.machine_id";

    private static string? S(Microsoft.Data.Sqlite.SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// Only a stored 1 counts as active.
    /// </summary>
    private static PayMethodRow Map(Microsoft.Data.Sqlite.SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2),
        r.IsDBNull(3) ? null : r.GetInt64(3), S(r, 4), S(r, 5),
        r.IsDBNull(6) ? null : r.GetInt64(6), S(r, 7), r.GetInt32(8) == 1, r.GetInt32(9), r.GetInt32(10));

    public List<PayMethodRow> List(bool onlyActive = false)
    {
        // With onlyActive set, methods whose linked account or machine is inactive are also
        // hidden. Unlinked methods such as prazo pass through the IS NULL checks.
        var where = onlyActive ? "WHERE m.active=1 AND (m.account_id IS NULL OR a.active=1) AND (m.machine_id IS NULL OR c.active=1)" : "";
        return db.Query($"{Sel} {where} ORDER BY m.sort, m.id", Map);
    }

    private void TryAdd(string name, string kind, long? account, long? machine)
    {
        // The name match ignores case, so an existing "dinheiro" blocks "Dinheiro" and nothing is
        // created. This path calls Create directly, without Validate.
        if (db.Query("SELECT 1 FROM pay_methods WHERE name=$n COLLATE NOCASE", _ => 1, ("$n", name!)).Count > 0) return;
        Create(new PayMethodReq(name, kind, account, machine));
    }

    /// <summary>Ao criar uma maquininha, já cria as formas de débito e crédito dela.</summary>
    public void AutoForMachine(long machineId, string name)
    {
        // With a machine named "Loja", this adds "Débito Loja" and "Crédito Loja".
        TryAdd("Débito " + name, "debito", null, machineId);
        TryAdd("Crédito " + name, "credito", null, machineId);
    }

    /// <summary>Ao criar uma conta, já cria como a empresa recebe nela (direto, sem configurar).</summary>
    public void AutoForAccount(long accountId, string name, string kind)
    {
        // For a caixa account, the first cash method is named plain "Dinheiro". Once any dinheiro
        // method exists, later ones carry the account name, as in "Dinheiro Loja". Every other
        // account kind gets a Pix method.
        if (kind == "caixa")
            TryAdd(db.Query("SELECT 1 FROM pay_methods WHERE kind='dinheiro'", _ => 1).Count == 0 ? "Dinheiro" : "Dinheiro " + name,
                   "dinheiro", accountId, null);
        else
            TryAdd("Pix " + name, "pix", accountId, null);
    }

    public PayMethodRow? Get(long id) => db.Query(Sel + " WHERE m.id=$i", Map, ("$i", id)).FirstOrDefault();

    /// <summary>Valida e normaliza. Dinheiro/Pix/transferência ficam na conta; débito/crédito na maquininha; prazo não amarra nada.</summary>
    public string? Validate(PayMethodReq r, long? id, out PayMethodReq c)
    {
        var kind = (r.Kind ?? "").Trim();
        // Links are cleared here so that only the branch for the kind restores the one that
        // applies, and prazo ends with both null. A null Kind becomes empty and then fails the
        // Kinds check.
        c = r with { Name = r.Name?.Trim(), Kind = kind, AccountId = null, MachineId = null };

        if (string.IsNullOrWhiteSpace(c.Name)) return "Informe o nome da forma de pagamento.";
        if (!Kinds.Contains(kind)) return "Escolha o tipo de pagamento.";

        // FirstOrDefault gives 0 when no row matches. The edited method's own id is accepted, so
        // editing id 5 named "Pix" passes, while creating another "pix" fails.
        var dup = db.Query("SELECT id FROM pay_methods WHERE name=$n COLLATE NOCASE", x => x.GetInt64(0), ("$n", c.Name))
                    .FirstOrDefault();
        if (dup != 0 && dup != id) return "Já existe uma forma de pagamento com esse nome.";

        if (kind is "dinheiro" or "pix" or "transferencia" or "boleto")
        {
            // A null, zero or negative id is treated as no account chosen.
            var acc = r.AccountId is > 0 ? finance.Account(r.AccountId.Value) : null;
            if (acc is null || !acc.Active)
                return kind == "dinheiro" ? "Escolha o caixa onde o dinheiro entra." : "Escolha a conta onde o dinheiro entra.";
            if (kind == "dinheiro" && acc.Kind != "caixa")
                return "Dinheiro só pode entrar em uma conta do tipo Caixa. Para banco ou carteira digital, use Pix, transferência ou boleto.";
            if (kind != "dinheiro" && acc.Kind == "caixa")
                return KindLabel(kind) + " não entra em caixa: escolha uma conta de banco ou carteira digital.";
            c = c with { AccountId = r.AccountId };
        }
        else if (kind is "debito" or "credito")
        {
            var m = r.MachineId is > 0 ? cards.Machine(r.MachineId.Value) : null;
            if (m is null || !m.Active) return "Escolha a maquininha (cadastre em Financeiro → Maquininhas).";
            c = c with { MachineId = r.MachineId };
        }
        return null;
    }

    public long Create(PayMethodReq r)
    {
        // The new row is placed after the current largest sort value, or at 1 when the table is
        // empty.
        db.Execute("INSERT INTO pay_methods(name,kind,account_id,machine_id,active,sort) " +
            "VALUES($n,$k,$a,$m,$v,(SELECT COALESCE(MAX(sort),0)+1 FROM pay_methods))",
            ("$n", r.Name!), ("$k", r.Kind!), ("$a", r.AccountId), ("$m", r.MachineId), ("$v", r.Active ? 1 : 0));
        return db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();
    }

    /// <summary>
    /// Sort is not touched, so an edited method keeps its position.
    /// </summary>
    public void Update(long id, PayMethodReq r) => db.Execute(
        "UPDATE pay_methods SET name=$n,kind=$k,account_id=$a,machine_id=$m,active=$v WHERE id=$i",
        ("$n", r.Name!), ("$k", r.Kind!), ("$a", r.AccountId), ("$m", r.MachineId), ("$v", r.Active ? 1 : 0), ("$i", id));

    public string? Delete(PayMethodRow m)
    {
        // Uses comes from the row passed in, counted when that row was read. A null return means
        // the row was deleted.
        if (m.Uses > 0) return $"Esta forma já foi usada em {m.Uses} venda(s). Desative-a em vez de excluir.";
        db.Execute("DELETE FROM pay_methods WHERE id=$i", ("$i", m.Id));
        return null;
    }

    public void Move(long id, int dir)
    {
        var all = List();
        // i is the row's index in List order (sort, then id), and j is the row above it for a
        // negative dir, otherwise the row below. An unknown id, or moving past either end, does
        // nothing.
        int i = all.FindIndex(x => x.Id == id), j = i + (dir < 0 ? -1 : 1);
        if (i < 0 || j < 0 || j >= all.Count) return;
        // The moved row takes the neighbour's sort value. For example, with rows at 2 and 5,
        // moving the row at 5 up gives it 2 and gives the neighbour 5.
        db.Execute("UPDATE pay_methods SET sort=$s WHERE id=$i", ("$s", all[j].Sort), ("$i", all[i].Id));
        // When both rows share a sort value, a plain swap would change nothing, so the neighbour
        // is pushed one step the opposite way. Example: both at 3 moving down, the moved row
        // keeps 3 and the neighbour gets 2.
        db.Execute("UPDATE pay_methods SET sort=$s WHERE id=$i", ("$s", all[i].Sort == all[j].Sort ? all[i].Sort + (dir < 0 ? 1 : -1) : all[i].Sort), ("$i", all[j].Id));
    }
}
