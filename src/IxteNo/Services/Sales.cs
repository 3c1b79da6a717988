/*
 * Records point-of-sale sales, lists them and cancels them, keeping stock and receivables in step
 * with each sale. A sale is handled in three steps: Resolve maps the chosen payment-method
 * registry entries to method, account and machine. Validate then checks the request and computes
 * subtotal and total. Create trusts those results and writes the header, items and payments, posts
 * stock exits and creates or settles receivables tagged "venda" with the sale id. Cancel uses the
 * same "venda" reference to return stock and cancel the linked finance entries.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

/// <summary>
/// A venda do PDV: cabeçalho (sales), itens (sale_items), formas de pagamento
/// (sale_payments) e a baixa automática no estoque e no financeiro.
///
/// Cancelar uma venda desfaz tudo: marca como cancelada, devolve o estoque
/// (movimento de entrada) e cancela o financeiro ligado à venda.
/// </summary>
public class Sales(Database db, Products products, Stock stock, Finance finance,
                   Cards cards, PayMethods payMethods)
{
    /// <summary>Formas de pagamento aceitas numa venda.</summary>
    public static readonly string[] Methods = ["dinheiro", "pix", "debito", "credito", "boleto", "transferencia", "prazo", "troca"];

    private Database _db = db;
    private Products _products = products;
    private Stock _stock = stock;
    private Finance _finance = finance;
    private Cards _cards = cards;
    private PayMethods _payMethods = payMethods;

    /// <summary>
    /// Formats money with two decimals and a comma as the separator, without thousands grouping;
    /// for example, 1234.5 becomes "R$ 1234,50".
    /// </summary>
    private static string Brl(decimal v) => "R$ " + v.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>Permite vender mesmo sem saldo (liberado pelo administrador em Configurações).</summary>
    public bool AllowNegative => _db.Get("allow_neg_stock") == "1";

    /// <summary>
    /// Shared SELECT for Search and Get. The customer name falls back to "Consumidor" when there is
    /// no customer, and the seller falls back to created_by. The last two columns are the item
    /// count and a comma-joined list of the distinct payment methods, or an empty string when there
    /// are none.
    /// </summary>
    private const string Sel =
        "SELECT s.id,s.customer_id,COALESCE(pe.name,'Consumidor'),s.status,s.subtotal,s.discount,s.total,s.notes,COALESCE(s.seller,s.created_by),s.created_at,s.cancelled_at,\n" +
        "        (SELECT COUNT(*) FROM sale_items i WHERE i.sale_id=s.id),COALESCE((SELECT GROUP_CONCAT(DISTINCT p.method) FROM sale_payments p WHERE p.sale_id=s.id),'')\n" +
        "        FROM sales s LEFT JOIN people pe ON pe.id=s.customer_id";

    private static string? S(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// Money columns are read as double and converted to decimal, matching Create, which stores
    /// every amount as double.
    /// </summary>
    private static decimal M(SqliteDataReader r, int i) => Convert.ToDecimal(r.GetDouble(i));

    /// <summary>
    /// Items and Payments start empty here; only Get fills them, through a with-expression.
    /// </summary>
    private static SaleRow Map(SqliteDataReader r) => new(
        r.GetInt64(0), r.IsDBNull(1) ? null : r.GetInt64(1), r.GetString(2), r.GetString(3),
        M(r, 4), M(r, 5), M(r, 6), S(r, 7), S(r, 8), r.GetString(9), S(r, 10), r.GetInt32(11), r.GetString(12),
        [], []);

    /// <summary>
    /// Lista vendas. A busca por nome também encontra as vendas sem cliente
    /// ("Consumidor") e aceita o número da venda.
    /// Retorna (linhas da página, total de registros, soma dos totais das concluídas).
    /// </summary>
    public (List<SaleRow> Rows, int Total, decimal SoldSum) Search(string? q, string? status, string? from, string? to, int page, int size)
    {
        // Filters are collected as SQL fragments plus named parameters, so the count query and the
        // page query share exactly the same WHERE clause and values.
        var where = new List<string>();
        var ps = new List<(string, object?)>();
        if (!string.IsNullOrWhiteSpace(q))
        {
            where.Add("(COALESCE(pe.name,'Consumidor') LIKE $q COLLATE NOCASE OR CAST(s.id AS TEXT)=$id)");
            ps.Add(("$q", "%" + q.Trim() + "%"));
            // The same text is also tried as a sale number with any leading '#' removed. For
            // example, "#42" matches sale 42 through the $id parameter, and its LIKE test on the
            // name still runs as well.
            ps.Add(("$id", q.Trim().TrimStart('#')));
        }
        // Any other status value, including null, applies no status filter.
        if (status is "concluida" or "cancelada")
        {
            where.Add("s.status=$s");
            ps.Add(("$s", status));
        }
        // Dates are compared on the calendar day only, and both bounds are inclusive; text that
        // cannot be parsed is ignored.
        if (DateTime.TryParse(from, out var f)) { where.Add("date(s.created_at)>=$f"); ps.Add(("$f", f.ToString("yyyy-MM-dd"))); }
        if (DateTime.TryParse(to, out var t)) { where.Add("date(s.created_at)<=$t"); ps.Add(("$t", t.ToString("yyyy-MM-dd"))); }
        var where_ = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";

        // Counts every matching row and sums only the completed sales over the whole filter, not
        // just the current page. COALESCE turns an empty sum into 0.
        var tot = _db.Query("SELECT COUNT(*),COALESCE(SUM(CASE WHEN s.status='concluida' THEN s.total END),0) FROM sales s LEFT JOIN people pe ON pe.id=s.customer_id " + where_,
            r => (r.GetInt32(0), M(r, 1)), [.. ps]).First();
        // Newest first. A page below 1 is treated as 1, so page 3 with size 20 gives OFFSET 40,
        // and page 0 gives OFFSET 0.
        var rows = _db.Query(Sel + " " + where_ + " ORDER BY s.id DESC LIMIT $lim OFFSET $off", Map,
            [.. ps, ("$lim", size), ("$off", (Math.Max(page, 1) - 1) * size)]);
        return (rows, tot.Item1, tot.Item2);
    }

    /// <summary>Uma venda com seus itens e pagamentos; null se não existir.</summary>
    public SaleRow? Get(long id)
    {
        var s = _db.Query(Sel + " WHERE s.id=$i", Map, ("$i", id)).FirstOrDefault();
        if (s == null) return null;
        // Variant text is color and size joined by a space and trimmed, or empty when the item has
        // no variant. The line total is qty times unit_price, with unit_price being the price per
        // package as sold.
        var itens = _db.Query(
            "SELECT i.product_id,pr.name,pr.reference,i.variant_id,COALESCE(TRIM(v.color || ' ' || v.size),''),i.pack_name,i.factor,i.qty,i.unit_price FROM sale_items i JOIN products pr ON pr.id=i.product_id\n            LEFT JOIN product_variants v ON v.id=i.variant_id WHERE i.sale_id=$i ORDER BY i.id",
            r => new SaleItemRow(r.GetInt64(0), r.GetString(1), S(r, 2), r.GetInt64(3), r.GetString(4), S(r, 5),
                M(r, 6), M(r, 7), M(r, 8), M(r, 7) * M(r, 8)), ("$i", id));
        // Card payments are stored without account_id, so the account name falls back to the
        // account linked to the payment's card machine. The machine name and the registry method
        // name are read alongside it.
        var pay = _db.Query(
            "SELECT p.method,p.amount,COALESCE(a.name,(SELECT a2.name FROM card_machines m2 JOIN fin_accounts a2 ON a2.id=m2.account_id WHERE m2.id=p.machine_id)),p.installments,p.first_due,mc.name,(SELECT pm.name FROM pay_methods pm WHERE pm.id=p.method_id) FROM sale_payments p LEFT JOIN fin_accounts a ON a.id=p.account_id LEFT JOIN card_machines mc ON mc.id=p.machine_id WHERE p.sale_id=$i ORDER BY p.id",
            r => new SalePayRow(r.GetString(0), M(r, 1), S(r, 2), r.GetInt32(3), S(r, 4), S(r, 5), S(r, 6)), ("$i", id));
        return s with { Items = [.. itens], Payments = [.. pay] };
    }

    /// <summary>
    /// Troca cada forma de pagamento escolhida na tela de PDV pelos campos que a
    /// conferência entende (method/account_id/machine_id), usando o cadastro de
    /// formas de pagamento.
    ///
    /// Trabalha sempre pelo ID, nunca pelo nome.
    ///
    /// Pagamentos sem MethodId continuam como vieram.
    ///
    /// Retorna null se tudo ok (e `resolved` vira o SaleReq final pra validar/gravar),
    /// ou a mensagem de erro pra mostrar pro usuário.
    /// </summary>
    public string? Resolve(SaleReq r, out SaleReq resolved)
    {
        // resolved is set first, so the caller gets the original request back both on an early
        // success and when an error message is returned.
        resolved = r;
        // When no payment has a positive MethodId there is nothing to map, and the request passes
        // through unchanged.
        if ((r.Payments ?? []).All(p => p.MethodId is not > 0)) return null;
        var pays = new List<SalePayReq>();
        foreach (var p in r.Payments ?? [])
        {
            if (p.MethodId is not > 0) { pays.Add(p); continue; }
            var m = _payMethods.Get(p.MethodId.Value);
            // The first inactive or missing registry entry stops the whole resolution, so no
            // partial result is returned.
            if (m is not { Active: true }) return "Há uma forma de pagamento que foi desativada ou não existe mais. Atualize a tela.";
            // The registry entry overrides whatever Method, AccountId and MachineId the screen
            // sent.
            pays.Add(p with { Method = m.Kind, AccountId = m.AccountId, MachineId = m.MachineId });
        }
        resolved = r with { Payments = pays.ToArray() };
        return null;
    }

    /// <summary>
    /// Valida os dados da tela: produto/variante ativo, saldo
    /// disponível (respeitando a permissão do administrador para vender negativo),
    /// pagamentos que fecham com o total, cliente obrigatório no "a prazo".
    /// Retorna a mensagem de erro ou null; preenche o total.
    /// </summary>
    public string? Validate(SaleReq r, out decimal subtotal, out decimal total)
    {
        // The outputs are zeroed first, so every early error return leaves subtotal and total at
        // 0.
        subtotal = 0; total = 0;
        // vendedor, se informado, tem que ser um utilizador ATIVO
        if (!string.IsNullOrWhiteSpace(r.Seller))
        {
            var ok = _db.Query("SELECT 1 FROM users WHERE username=$u AND active=1", _ => 1, ("$u", r.Seller)).Count;
            if (ok == 0) return "Vendedor inválido.";
        }
        if ((r.Items ?? []).Length == 0) return "Inclua ao menos um produto na venda.";

        // Quantities are totalled in base units per (product, variant) pair, with 0 standing for
        // "no variant". For example, a line of 2 units plus a line of 1 package with factor 12 of
        // the same product needs 14 units of stock.
        var need = new Dictionary<(long, long), (decimal Q, string Nome)>(); // consolidado por combinação
        foreach (var it in r.Items!)
        {
            if (it.Qty <= 0) return "Toda quantidade precisa ser maior que zero.";
            if (it.UnitPrice < 0) return "O preço não pode ser negativo.";
            var p = _products.Get(it.ProductId);
            if (p is null || !p.Active) return "Há um produto que não existe mais ou está inativo.";
            long vid = 0;
            if (p.HasVariants)
            {
                // Products with variants require an active variant that belongs to the product;
                // products without variants ignore VariantId.
                if (it.VariantId is null or <= 0 || !p.Variants.Any(v => v.Id == it.VariantId && v.Active))
                    return $"Escolha o tamanho/cor de \"{p.Name}\".";
                vid = it.VariantId.Value;
            }
            decimal factor = 1;
            if (it.PackageId is > 0)
            {
                // The package must be active and belong to this product; its factor converts the
                // sold quantity into base units for stock.
                var pk = p.Packages?.FirstOrDefault(k => k.Id == it.PackageId && k.Active);
                if (pk is null) return $"Embalagem inválida em \"{p.Name}\".";
                factor = pk.Factor;
            }
            // Each line is rounded before it is added, so 3 × 0.333 adds 1.00 rather than 0.999.
            // Price is charged per package sold, not per base unit.
            subtotal += Math.Round(it.Qty * it.UnitPrice, 2);
            var key = (p.Id, vid);
            // GetValueOrDefault returns a zeroed tuple for a new key, so the first line starts
            // from Q = 0.
            need[key] = (need.GetValueOrDefault(key).Q + it.Qty * factor, p.Name);
        }

        // Stock is checked once per pair after all lines are totalled, so split lines cannot slip
        // past the balance check.
        if (!AllowNegative)
            foreach (var ((pid, vid), (q, nome)) in need)
            {
                var bal = _stock.Balance(pid, vid);
                if (q > bal) return $"Saldo insuficiente de \"{nome}\": há {bal:0.###} un e a venda pede {q:0.###} un. (O administrador pode liberar a venda sem saldo em Configurações.)";
            }

        // The discount may equal the subtotal, which gives a total of 0.
        if (r.Discount < 0 || r.Discount > subtotal) return "O desconto não pode ser negativo nem maior que o total dos produtos.";
        total = Math.Round(subtotal - r.Discount, 2);

        var pags = r.Payments ?? [];
        // A zero total may have no payments, but any payment that is sent must still have a known
        // method and a positive amount.
        if (total > 0 && pags.Length == 0) return "Informe a forma de pagamento.";
        if (pags.Any(p => !Methods.Contains(p.Method) || p.Amount <= 0)) return "Cada pagamento precisa de forma e valor.";
        // A difference of up to one cent is accepted; for example, payments of 99.99 against a
        // total of 100.00 pass.
        if (Math.Abs(pags.Sum(p => p.Amount) - total) > 0.01m)
            return $"Os pagamentos somam {Brl(pags.Sum(p => p.Amount))} e o total da venda é {Brl(total)}.";

        if (r.CustomerId is > 0 && _db.Query("SELECT 1 FROM people WHERE id=$i AND active=1", _ => 1, ("$i", r.CustomerId.Value)).Count == 0)
            return "Cliente não encontrado.";
        foreach (var p in pags)
        {
            if (p.Method == "prazo")
            {
                // "a prazo" precisa de cliente identificado (vai lançar a RECEBER contra ele)
                if (r.CustomerId is null or <= 0) return "Venda a prazo precisa de cliente identificado.";
                // Installments are limited to 1 to 24 for "a prazo" and to 1 to 12 for credit;
                // debit is not checked.
                if (p.Installments is < 1 or > 24) return "Parcelas devem ficar entre 1 e 24.";
                if (!DateTime.TryParse(p.FirstDue, out _)) return "Informe o 1º vencimento da venda a prazo.";
            }
            else if (p.Method is "debito" or "credito")
            {
                if (_cards.Machine(p.MachineId ?? 0) is not { Active: true }) return "Escolha a maquininha do pagamento no cartão (cadastre em Financeiro → Maquininhas).";
                if (p.Method == "credito" && p.Installments is < 1 or > 12) return "Parcelas do cartão devem ficar entre 1 e 12.";
            }
            else if (p.AccountId > 0 && _finance.Account(p.AccountId.Value) is not { Active: true })
                return "Conta ou caixa inválido.";

            // Only payments settled immediately (dinheiro, pix, boleto, transferencia) post to an
            // account today. They are refused if that account, or the default account when none is
            // given, already has today's day closed.
            if (p.Method is not ("prazo" or "debito" or "credito" or "troca"))
            {
                var acc = p.AccountId is > 0 ? p.AccountId.Value : _finance.DefaultAccountId();
                var hoje = DateTime.Now.ToString("yyyy-MM-dd");
                if (_finance.ClosedDay(acc, hoje)) return _finance.ClosedMsg(acc, hoje);
            }
        }
        return null;
    }

    /// <summary>Grava venda + itens + pagamentos + baixa de estoque + financeiro. Devolve o id.</summary>
    public long Create(SaleReq r, decimal subtotal, decimal total, string user)
    {
        // comissão: a do produto, senão a do vendedor
        var seller = string.IsNullOrWhiteSpace(r.Seller) ? user : r.Seller.Trim();
        // Finds the seller's default commission. It is null when the seller has no rate or does
        // not exist.
        var sellerPct = _db.Query("SELECT commission_pct FROM users WHERE username=$u",
            x => x.IsDBNull(0) ? (double?)null : x.GetDouble(0), ("$u", seller)).FirstOrDefault();
        _db.Execute("INSERT INTO sales(customer_id,subtotal,discount,total,notes,created_by,seller) VALUES($c,$s,$d,$t,$n,$u,$sl)",
            ("$c", r.CustomerId is > 0 ? r.CustomerId : null), ("$s", (double)subtotal), ("$d", (double)r.Discount), ("$t", (double)total),
            ("$n", string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim()), ("$u", user), ("$sl", seller));
        // Takes the id generated by the INSERT just above; every item, stock movement and finance
        // entry refers to it.
        var sid = _db.Query("SELECT last_insert_rowid()", x => x.GetInt64(0)).First();

        // Relies on Validate having passed, so the null-forgiving lookups of the items, product
        // and package assume they exist.
        foreach (var it in r.Items!)
        {
            var p = _products.Get(it.ProductId)!;
            var vid = it.VariantId ?? 0;
            var pkg = it.PackageId is > 0 ? p.Packages!.First(k => k.Id == it.PackageId) : null;
            var factor = pkg?.Factor ?? 1;
            var itemPct = _db.Query("SELECT commission_pct FROM products WHERE id=$i", x => x.IsDBNull(0) ? (double?)null : x.GetDouble(0), ("$i", p.Id)).FirstOrDefault();
            // The product's commission rate takes priority, and the seller's rate is used only
            // when the product has none.
            var pct = itemPct ?? sellerPct;
            // The unit cost is the product cost times the package factor, or null when the product
            // has no cost. The variant is stored as 0 for products without variants, even if the
            // request sent one.
            _db.Execute("INSERT INTO sale_items(sale_id,product_id,variant_id,pack_name,factor,qty,unit_price,unit_cost,commission_pct) VALUES($s,$p,$v,$n,$f,$q,$u,$c,$cm)",
                ("$s", sid), ("$p", p.Id), ("$v", p.HasVariants ? vid : 0), ("$n", pkg?.Name), ("$f", (double)factor),
                ("$q", (double)it.Qty), ("$u", (double)it.UnitPrice), ("$c", p.CostPrice is { } cp ? (double?)(double)(cp * factor) : null),
                ("$cm", pct));
            // The stock exit is negative and in base units, for example -(2 × 12) = -24 for two
            // packages of 12. It is tagged with "venda" and the sale id.
            _stock.Add(p.Id, p.HasVariants ? vid : 0, "saida", -(it.Qty * factor), null, "venda", sid,
                $"Venda nº {sid}" + (pkg == null ? "" : $" ({it.Qty:0.###} × {pkg.Name})"), user);
        }

        var now = DateTime.Now;
        var hoje = now.ToString("yyyy-MM-dd");
        foreach (var pg in r.Payments ?? [])
        {
            var cartao = pg.Method is "debito" or "credito";
            // Installments are kept only for "a prazo" and credit; every other method is recorded
            // as a single payment.
            var n = pg.Method == "prazo" ? pg.Installments : pg.Method == "credito" ? pg.Installments : 1;
            // Accounts are stored only for immediate methods and machines only for cards, which is
            // why Get has to resolve card accounts through the machine.
            _db.Execute("INSERT INTO sale_payments(sale_id,method,amount,account_id,installments,first_due,machine_id,method_id) VALUES($s,$m,$a,$ac,$n,$d,$mc,$mi)",
                ("$s", sid), ("$m", pg.Method), ("$a", (double)pg.Amount),
                ("$ac", pg.Method == "prazo" || cartao ? null : pg.AccountId),
                ("$n", n), ("$d", pg.Method == "prazo" ? pg.FirstDue : null), ("$mc", cartao ? pg.MachineId : null),
                ("$mi", pg.MethodId is > 0 ? pg.MethodId : null));

            if (cartao)
            {
                var m = _cards.Machine(pg.MachineId!.Value)!;
                // The machine's plan gives the fee and the number of days until deposit for this
                // method and installment count. The receivable is due that many days from now and
                // is then tagged with the machine, method and fee.
                var (taxa, dias) = Cards.Plan(m, pg.Method, n);
                var ids = _finance.Create("receber", r.CustomerId, $"Venda nº {sid}", pg.Amount, DateTime.Now.AddDays(dias).ToString("yyyy-MM-dd"), n, null, "venda", sid, user);
                _finance.TagCard(ids, m.Id, pg.Method, taxa);
            }
            else if (pg.Method == "prazo")
                _finance.Create("receber", r.CustomerId, $"Venda nº {sid}", pg.Amount, pg.FirstDue!, pg.Installments, null, "venda", sid, user);
            else if (pg.Method != "troca")
            {
                // Immediate methods create a receivable due today and pay it at once into the
                // chosen account. "Troca" creates no finance entry.
                var rec = _finance.Create("receber", r.CustomerId, $"Venda nº {sid}", pg.Amount, hoje, 1, null, "venda", sid, user)[0];
                _finance.Pay(_finance.Get(rec)!, new PayReq(hoje, pg.Amount, pg.Method == "cartao" ? "cartao" : pg.Method, null, pg.AccountId));
            }
        }

        return sid;
    }

    /// <summary>Cancela a venda e desfaz tudo. Retorna a mensagem de erro ou null.</summary>
    public string? Cancel(SaleRow s, string user)
    {
        // The blocking checks run before any write, so a refused cancellation leaves the sale,
        // stock and finance untouched.
        if (s.Status == "cancelada") return "Esta venda já está cancelada.";
        var doc = _db.Query("SELECT number FROM fiscal_docs WHERE sale_id=$i AND status='autorizada' LIMIT 1", x => x.GetInt32(0), ("$i", s.Id));
        if (doc != null && doc.Count > 0) return $"Esta venda tem o cupom fiscal nº {doc[0]} emitido. Cancele o cupom antes (na tela da venda) para poder cancelar a venda.";
        if (_db.Query("SELECT 1 FROM sale_returns WHERE sale_id=$i LIMIT 1", _ => 1, ("$i", s.Id)).Count > 0)
            return "Esta venda tem devolução registrada e não pode mais ser cancelada (os itens devolvidos já voltaram ao estoque).";
        if (_db.Query("SELECT 1 FROM sale_payments WHERE sale_id=$i AND method='troca' LIMIT 1", _ => 1, ("$i", s.Id)).Count > 0)
            return "Esta venda é de uma troca (parte do valor veio da devolução). Para desfazer, faça uma devolução dos itens.";
        if (_finance.HasSettledCard("venda", s.Id))
            return "O cartão desta venda já foi conciliado com o depósito da maquininha. Desfaça a conciliação em Financeiro → Conciliar cartões antes de cancelar a venda.";

        // A receivable that was already paid on a day that is now closed for its account blocks
        // the cancellation and returns that closure's message.
        var paid = _finance.ByRef("venda", s.Id).FirstOrDefault(f => f.Status == "pago" && _finance.ClosedDay(f.AccountId, f.PaidAt));
        if (paid != null) return _finance.ClosedMsg(paid.AccountId, paid.PaidAt);

        _db.Execute("UPDATE sales SET status='cancelada',cancelled_at=datetime('now','localtime') WHERE id=$i", ("$i", s.Id));
        // The quantity is returned in base units (qty × factor), which mirrors the exit that
        // Create posted.
        var itens = _db.Query("SELECT product_id,variant_id,qty*factor FROM sale_items WHERE sale_id=$i",
            r => (r.GetInt64(0), r.GetInt64(1), M(r, 2)), ("$i", s.Id));
        foreach (var (pid, vid, q) in itens)
            _stock.Add(pid, vid, "entrada", q, null, "venda", s.Id, $"Cancelamento da venda nº {s.Id}", user);
        // Every finance entry referenced as "venda" with this id is cancelled, whether it came
        // from a card, "a prazo" or an immediate payment.
        _finance.CancelByRef("venda", s.Id);
        return null;
    }
}
