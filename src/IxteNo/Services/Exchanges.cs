
namespace IxteNo.Services;

/// <summary>Troca de produto: a devolução dos itens antigos + a venda nova, juntas.
/// O valor devolvido entra como pagamento "troca" da venda nova. Se os itens devolvidos valerem
/// MAIS que a venda nova, a diferença sai do caixa na hora, como estorno, na conta da forma escolhida.</summary>
public class Exchanges(Database db, Returns returns, Sales sales,
                       Finance finance, PayMethods payMethods)
{
    readonly Database _db = db;
    readonly Returns _returns = returns;
    readonly Sales _sales = sales;
    readonly Finance _finance = finance;
    readonly PayMethods _payMethods = payMethods;

    /// <summary>Faz a troca. Valida os dois lados (devolução, venda nova e conta da diferença)
    /// antes de gravar qualquer coisa.</summary>
    public string? Create(long saleId, ExchangeReq r, string user,
                          out long returnId, out long newSaleId, out decimal credit, out decimal refund)
    {
        returnId = 0; newSaleId = 0; credit = 0; refund = 0;

        var items = r.NewSale?.Items;
        if (items is null || items.Length == 0) return "Escolha os produtos que o cliente leva na troca. Para só devolver, use “Devolver itens”.";
        // The "troca" method is reserved for the credit added below; a client-sent one would let
        // the sale be paid with credit that does not exist.
        if (r.NewSale!.Payments?.Any(p => p.Method == "troca") == true) return "Forma de pagamento inválida.";

        // 1) A devolução: valida e calcula o valor, sem gravar ainda.
        var ret = new ReturnReq(r.ReturnItems, r.Reason, "troca", null);
        // Preview mode validates the return and yields its value without writing, so every check
        // below can still reject the exchange with nothing saved.
        var err = _returns.CreateEx(saleId, ret, user, dry: true, internalExchange: true,
                                    out _, out var returnedTotal);
        if (err is not null) return err;

        // 2) A venda nova.
        var gross = r.NewSale.Items.Sum(i => Math.Round(i.Qty * i.UnitPrice, 2));
        // The discount is checked against the gross before subtraction, so the new total is never
        // negative.
        if (r.NewSale.Discount < 0 || r.NewSale.Discount > gross)
            return "O desconto não pode ser negativo nem maior que o total dos produtos.";
        var newTotal = Math.Round(gross - r.NewSale.Discount, 2);

        // The return credit covers at most the new total. Example: items returned worth 120.00
        // against a new sale of 80.00 give credit 80.00 and refund 40.00; returned 50.00 against
        // 80.00 give credit 50.00, refund 0.
        var creditUsed = Math.Min(returnedTotal, newTotal);
        refund = Math.Round(returnedTotal - creditUsed, 2);
        credit = creditUsed;

        // O crédito da devolução entra como pagamento "troca" da venda nova.
        var payments = (r.NewSale.Payments ?? []).Where(p => p.Amount > 0).ToList();
        if (creditUsed > 0)
            payments.Add(new("troca", creditUsed, null, 1, null, null, null));
        var sale = r.NewSale with
        {
            Payments = [.. payments],
            Notes = string.IsNullOrWhiteSpace(r.NewSale.Notes) ? $"Troca da venda nº {saleId}" : r.NewSale.Notes + $" · troca da venda nº {saleId}",
            DraftId = null,
        };
        var serr = _sales.Resolve(sale, out var resolved);
        if (serr is not null) return serr;
        var verr = _sales.Validate(resolved, out var subtotal, out var total);
        if (verr is not null) return verr;

        // 3) A diferença a devolver em dinheiro: a conta é exigida ANTES de gravar qualquer coisa.
        PayMethodRow? refundMethod = null;
        // The same date is used for the closed-day check and for the due and paid dates of the
        // refund entry.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        AccountRow? acc = null;
        // The 0.004 threshold ignores sub-cent leftovers from rounding, so no refund account is
        // demanded for them.
        if (refund > 0.004m)
        {
            refundMethod = r.RefundMethodId is > 0 ? _payMethods.Get(r.RefundMethodId.Value) : null;
            if (refundMethod is null || !refundMethod.Active || !Returns.CashKinds.Contains(refundMethod.Kind)
                || refundMethod.AccountId is not > 0)
                return $"O valor dos itens devolvidos passa do total da troca em {refund:0.00}. Escolha como devolver a diferença: dinheiro, Pix ou transferência.";
            acc = _finance.Account(refundMethod.AccountId!.Value);
            if (acc is null || !acc.Active) return "A conta desta forma de devolução está inativa.";
            // The day check runs only when a refund is due, so an exchange with no cash difference
            // can still be saved on a closed day.
            if (_finance.ClosedDay(refundMethod.AccountId, today))
                return _finance.ClosedMsg(refundMethod.AccountId, today);
        }

        // 4) Grava a devolução e a venda nova.
        var err2 = _returns.CreateEx(saleId, ret, user, dry: false, internalExchange: true,
                                     out returnId, out _);
        if (err2 is not null) return err2;
        newSaleId = _sales.Create(resolved, subtotal, total, user);

        // Guarda o vínculo entre a devolução e a venda nova, nos dois sentidos.
        _db.Execute("UPDATE sale_returns SET exchange_sale_id=$s WHERE id=$r",
            ("$s", newSaleId), ("$r", returnId));
        _db.Execute("UPDATE sales SET exchange_return_id=$r WHERE id=$s",
            ("$r", returnId), ("$s", newSaleId));

        // 5) O dinheiro da diferença sai do caixa, por estorno ligado à devolução.
        if (refundMethod is not null)
        {
            // O cliente da venda devolvida é o mesmo da nova (é a troca).
            var personId = _db.Query("SELECT customer_id FROM sales WHERE id=$i",
                x => x.IsDBNull(0) ? (long?)null : x.GetInt64(0), ("$i", saleId)).FirstOrDefault();
            // Categoria 'devolucao' ("Devoluções").
            _db.Execute(
                "INSERT INTO fin_entries(kind,person_id,description,amount,due_date,status,paid_at,paid_amount,method,account_id,ref_type,ref_id,created_by,category_id)\n" +
                "VALUES('pagar',$p,$d,$a,$t,'pago',$t,$a,$m,$ac,'devolucao',$i,$u,(SELECT id FROM fin_categories WHERE sys='devolucao'))",
                ("$p", personId), ("$d", $"Diferença da troca (venda nº {saleId} → nº {newSaleId})"),
                ("$a", (double)refund), ("$t", today), ("$m", refundMethod.Kind),
                ("$ac", refundMethod.AccountId), ("$i", returnId), ("$u", user));
        }
        return null;
    }
}
