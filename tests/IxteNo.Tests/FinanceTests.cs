using IxteNo.Services;

namespace IxteNo.Tests;

/// <summary>Finance jobs through their services as DI builds them, on a fresh database.</summary>
public class FinanceTests
{
    /// <summary>
    /// Dates go to the services as yyyy-MM-dd text, the same form every due date in these tests
    /// takes.
    /// </summary>
    private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Builds an account the way the app does: validate, create, then give it its pay methods.
    /// Without the last step the first test would find no pix method pointing at the account.
    /// </summary>
    private static long Account(Shop shop, string name, string kind, decimal initial)
    {
        var fi = shop.Get<Finance>();
        Assert.Null(fi.ValidateAccount(new AccountReq(name, kind, initial, "#123456"), null, out var ok));
        var id = fi.CreateAccount(ok);
        shop.Get<PayMethods>().AutoForAccount(id, ok.Name, ok.Kind);
        return id;
    }

    /// <summary>
    /// Create returns one id per instalment. Only the first is kept.
    /// </summary>
    private static long Entry(Shop shop, string kind, decimal amount, string due, int installments = 1, long? category = null)
    {
        var fi = shop.Get<Finance>();
        Assert.Null(fi.Validate(new FinReq(null, "Conta", amount, due, installments, null, category), true, kind, out var ok));
        return fi.Create(kind, ok.PersonId, ok.Description, ok.Amount, ok.DueDate, ok.Installments, ok.Note, null, null, "ana", ok.CategoryId)[0];
    }

    [Fact]
    public void New_account_gets_its_pay_method_and_a_paid_entry_moves_its_balance()
    {
        var shop = new Shop();
        var bank = Account(shop, "Banco do Povo", "banco", 200m);
        Assert.Contains(shop.Get<PayMethods>().List(), m => m.AccountId == bank && m.Kind == "pix");
        var fi = shop.Get<Finance>();
        var id = Entry(shop, "receber", 150m, Today);
        Assert.Null(fi.Pay(fi.Get(id)!, new PayReq(Today, null, "pix", null, bank)));
        var pay = Entry(shop, "pagar", 30m, Today);
        Assert.Null(fi.Pay(fi.Get(pay)!, new PayReq(Today, null, "pix", null, bank)));
        // 200 opening + 150 received − 30 paid = 320.
        Assert.Equal(320m, fi.Account(bank)!.Balance);
        // A name that differs from an existing account only in case is refused.
        Assert.NotNull(fi.ValidateAccount(new AccountReq("banco do povo", "banco", 0, "#000000"), null, out _));
    }

    [Fact]
    public void Instalments_put_the_remainder_on_the_first()
    {
        var shop = new Shop();
        var fi = shop.Get<Finance>();
        // 100 / 3 = 33.33 each, and the leftover 0.01 goes on the first instalment (33.34).
        Assert.Null(fi.Validate(new FinReq(null, "Aluguel", 100m, "2026-01-31", 3), true, "pagar", out var ok));
        var ids = fi.Create("pagar", null, ok.Description, ok.Amount, ok.DueDate, ok.Installments);
        var rows = ids.Select(i => fi.Get(i)!).ToList();
        Assert.Equal([33.34m, 33.33m, 33.33m], rows.Select(r => r.Amount));
        // From the 31st, February clamps to the 28th yet March returns to the 31st. So each date
        // is taken from the first one, not from the one before it.
        Assert.Equal(["2026-01-31", "2026-02-28", "2026-03-31"], rows.Select(r => r.DueDate));
        Assert.Equal([3, 3, 3], rows.Select(r => r.InstTotal));
        var sched = new FinReq(null, "Reforma", 100m, "2026-01-10", 1, Schedule: [new ParcelReq("2026-01-10", 60m), new ParcelReq("2026-02-10", 30m)]);
        // A schedule adding up to 90 against an amount of 100 is refused.
        Assert.StartsWith("A soma das parcelas", fi.Validate(sched, true, "pagar", out _));
    }

    [Fact]
    public void Pay_unpay_cancel_and_the_category_rules()
    {
        var shop = new Shop();
        var fi = shop.Get<Finance>();
        Assert.Null(fi.ValidateCategory(new CategoryReq("Limpeza", "pagar"), null, out var cat));
        var catId = fi.CreateCategory(cat);
        var id = Entry(shop, "pagar", 80m, Today);
        // Paying 75 against 80 is accepted. Paid in cash with no account given, it lands on
        // account 1.
        Assert.Null(fi.Pay(fi.Get(id)!, new PayReq(Today, 75m, "dinheiro", "com desconto")));
        Assert.Equal(("pago", 75m, 1L), (fi.Get(id)!.Status, fi.Get(id)!.PaidAmount!.Value, fi.Get(id)!.AccountId!.Value));
        // A paid entry can't be cancelled. It has to be unpaid first, and then it can also be
        // edited.
        Assert.NotNull(fi.Cancel(fi.Get(id)!));
        Assert.Null(fi.Unpay(fi.Get(id)!));
        Assert.Null(fi.Update(fi.Get(id)!, new FinReq(null, "Conta nova", 90m, Today)));
        Assert.Null(fi.Cancel(fi.Get(id)!));
        Assert.Equal(("cancelado", 90m), (fi.Get(id)!.Status, fi.Get(id)!.Amount));

        var other = Entry(shop, "pagar", 10m, Today);
        Assert.Null(fi.SetCategory(fi.Get(other)!, catId));
        Assert.Equal("Limpeza", fi.Get(other)!.Category);
        // A "receber" category is refused on a "pagar" entry.
        Assert.NotNull(fi.SetCategory(fi.Get(other)!, fi.Categories("receber").First().Id));
        // Deleting a category still in use is refused, and the message gives the count of entries.
        Assert.StartsWith("Esta categoria tem 1", fi.DeleteCategory(fi.Category(catId)!));
        // Built-in categories (Sys set) can't be deleted.
        Assert.NotNull(fi.DeleteCategory(fi.Categories("pagar").First(c => c.Sys != null)));
        // Only the open entry carries the category; the first entry was cancelled without one.
        Assert.Equal(1, fi.Search("pagar", null, "aberto", null, null, 1, 50, catId).Total);
    }

    [Fact]
    public void Pay_methods_create_move_and_delete_in_use()
    {
        var shop = new Shop();
        var pms = shop.Get<PayMethods>();
        // A pix method on account 1 is refused.
        Assert.NotNull(pms.Validate(new PayMethodReq("Pix Caixa", "pix", 1, null), null, out _));
        // Names are trimmed before they are stored.
        Assert.Null(pms.Validate(new PayMethodReq(" Vale ", "dinheiro", 1, null), null, out var ok));
        var vale = pms.Create(ok);
        Assert.Equal("Vale", pms.Get(vale)!.Name);

        var before = pms.List().Select(m => m.Id).ToList();
        // The last two get the same sort, so Move has to swap them on a tie: down by one, then
        // back up.
        shop.Db.Execute("UPDATE pay_methods SET sort=7 WHERE id IN ($a,$b)", ("$a", before[^2]), ("$b", before[^1]));
        pms.Move(before[^2], 1);
        Assert.Equal([before[^1], before[^2]], pms.List().Select(m => m.Id).TakeLast(2));
        pms.Move(before[^2], -1);
        Assert.Equal([before[^2], before[^1]], pms.List().Select(m => m.Id).TakeLast(2));

        var p = shop.Product("Item", 5m, stock: 5);
        var dinheiro = pms.List().Single(m => m.Name == "Dinheiro");
        // Selling with Dinheiro puts that method in use, so deleting it is refused. The unused
        // method is deleted.
        Assert.Null(shop.Sell(new SaleReq(null, 0, null!, [new SaleItemReq(p, null, null, 1, 5m)], [new SalePayReq(null!, 5m, null, MethodId: dinheiro.Id)])).Error);
        Assert.NotNull(pms.Delete(pms.Get(dinheiro.Id)!));
        Assert.Null(pms.Delete(pms.Get(vale)!));
        Assert.Null(pms.Get(vale));
        Assert.DoesNotContain(pms.List(onlyActive: true), m => !m.Active);
    }

    [Fact]
    public void Transfer_and_its_undo()
    {
        var shop = new Shop();
        var bank = Account(shop, "Banco", "banco", 0m);
        var cash = shop.Get<Cash>();
        var fi = shop.Get<Finance>();
        // The same account on both sides is refused.
        Assert.NotNull(cash.Transfer(new TransferReq(1, 1, 10m, Today, null), "ana", out _));
        Assert.Null(cash.Transfer(new TransferReq(1, bank, 40m, Today, "depósito"), "ana", out var id));
        // Account 1 is allowed below zero: 0 − 40 = −40.
        Assert.Equal((-40m, 40m), (fi.Account(1)!.Balance, fi.Account(bank)!.Balance));
        // Undo works once. A second undo of the same transfer is refused, and both balances end
        // back at 0.
        Assert.Null(cash.UndoTransfer(cash.Transfer(id)));
        Assert.NotNull(cash.UndoTransfer(cash.Transfer(id)));
        Assert.Equal((0m, 0m), (fi.Account(1)!.Balance, fi.Account(bank)!.Balance));
    }

    [Fact]
    public void Cash_open_day_close_blocks_changes_until_reopened()
    {
        var shop = new Shop();
        var cash = shop.Get<Cash>();
        var fi = shop.Get<Finance>();
        Assert.Null(cash.Open(new CashOpenReq(1, Today, 0m, null), "ana", out var opening));
        Assert.Single(cash.Openings(limit: 60));
        var p = shop.Product("Pão", 10m, stock: 10);
        shop.Sell(p, 3, 10m);
        // The sale brings 3 × 10 = 30 expected in the drawer.
        Assert.Equal(30m, (decimal)((dynamic)cash.Day(1, null!)).expected);

        // Counting 28 against 30 leaves −2, and the account takes the counted amount.
        Assert.Null(cash.Close(new CloseReq(1, Today, 28m, "faltou troco"), "ana", out var closing));
        Assert.Equal(-2m, cash.Closing(closing).Diff);
        Assert.Equal(28m, fi.Account(1)!.Balance);
        // While the day is closed, a sale, undoing the opening and a second close are all refused.
        Assert.StartsWith("O caixa de", shop.Sell(new SaleReq(null, 0, null!, [new SaleItemReq(p, null, null, 1, 10m)], [new SalePayReq("dinheiro", 10m, null)])).Error);
        Assert.NotNull(cash.UndoOpening(cash.Opening(opening)));
        Assert.NotNull(cash.Close(new CloseReq(1, Today, 28m, null), "ana", out _));

        // Reopening puts the balance back to 30 and lets sales through again.
        Assert.Null(cash.Reopen(cash.Closing(closing), "ana"));
        Assert.Equal(30m, fi.Account(1)!.Balance);
        Assert.Null(shop.Sell(new SaleReq(null, 0, null!, [new SaleItemReq(p, null, null, 1, 10m)], [new SalePayReq("dinheiro", 10m, null)])).Error);
    }

    [Fact]
    public void Card_entries_settled_in_a_batch_and_undone()
    {
        var shop = new Shop();
        var cards = shop.Get<Cards>();
        Assert.Null(cards.Validate(new MachineReq("Cielo", 1, 2m, 1, 3m, 30, 4m, 30), null, out var ok));
        var machine = cards.Create(ok);
        var p = shop.Product("Óculos", 100m, stock: 5);
        foreach (var _ in Enumerable.Range(0, 2))
            Assert.Null(shop.Sell(new SaleReq(null, 0, null!, [new SaleItemReq(p, null, null, 1, 100m)], [new SalePayReq("credito", 100m, null, 1, null, machine)])).Error);
        var (rows, gross, net) = cards.Pending(machine);
        // Gross is 2 × 100 = 200. Net 194 means a fee of 3 on each sale.
        Assert.Equal((2, 200m, 194m), (rows.Count, gross, net));

        // A settled amount above the gross (201) is refused. One below the net (193) is accepted
        // and paid into account 1.
        Assert.NotNull(cards.Settle(new SettleReq([.. rows.Select(r => r.Id)], 201m, Today, null, null!), "ana", out _));
        Assert.Null(cards.Settle(new SettleReq([.. rows.Select(r => r.Id)], 193m, Today, null, null!), "ana", out var batch));
        Assert.Empty(cards.Pending(machine).rows);
        Assert.Equal(193m, shop.Get<Finance>().Account(1)!.Balance);
        Assert.Equal(2, cards.Batches().Single().Count);
        // Undoing the batch returns both entries to pending and the balance to 0. A second undo is
        // refused.
        Assert.Null(cards.Undo(batch));
        Assert.Equal(2, cards.Pending(machine).rows.Count);
        Assert.Equal(0m, shop.Get<Finance>().Account(1)!.Balance);
        Assert.NotNull(cards.Undo(batch));
    }

    [Fact]
    public void Dre_month_totals_for_a_sale_and_an_expense()
    {
        var shop = new Shop();
        var p = shop.Product("Bota", 200m, cost: 80m, stock: 5);
        shop.Sell(new SaleReq(null, 20m, null!, [new SaleItemReq(p, null, null, 1, 200m)], [new SalePayReq("dinheiro", 180m, null)]));
        var fi = shop.Get<Finance>();
        var rent = fi.Categories("pagar").Single(c => c.Name == "Aluguel");
        var id = Entry(shop, "pagar", 50m, Today, category: rent.Id);
        Assert.Null(fi.Pay(fi.Get(id)!, new PayReq(Today, null, "pix", null)));
        var m = shop.Get<Dre>().Month(DateTime.Today.ToString("yyyy-MM"));
        // 200 gross − 20 discount = 180 revenue; 180 − 80 cost = 100.
        Assert.Equal((1, 200m, 20m, 180m, 80m, 100m), (m.SalesCount, m.VendasBruto, m.Descontos, m.ReceitaLiquida, m.Cmv, m.LucroBruto));
        Assert.Equal(50m, m.DespesasTotal);
        // 100 gross profit − 50 rent = 50.
        Assert.Equal(50m, m.Resultado);
    }
}

/// <summary>The dashboard sits outside the licence gate: its finance block over HTTP.</summary>
[Collection("app")]
public class DashboardTests(AppFixture app)
{
    [Fact]
    public async Task Finance_block_carries_the_due_figures()
    {
        var fi = new Finance(app.Db());
        // Due two days ago counts as overdue (vencido); due today counts under hoje.
        fi.Create("pagar", null, "Luz", 70m, DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"), 1);
        fi.Create("receber", null, "Cliente", 45m, DateTime.Today.ToString("yyyy-MM-dd"), 1);
        var dash = await (await (await app.Login()).GetAsync("/api/dashboard")).Body();
        var finance = dash.GetProperty("finance");
        Assert.Equal(70m, finance.GetProperty("pagar").GetProperty("vencido").GetDecimal());
        Assert.Equal(45m, finance.GetProperty("receber").GetProperty("hoje").GetDecimal());
        Assert.Equal(0, finance.GetProperty("cartoes").GetProperty("qtd").GetInt32());
    }
}
