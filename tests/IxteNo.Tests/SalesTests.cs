/*
 * Exercises sales and what follows from them through services on a fresh Shop database: card
 * machines and pay methods, stock balance, finance entries, drafts, returns, exchanges, fiado
 * receipts, and the sales and commission reports. Helpers find pay methods by display name,
 * register a card machine whose methods are created from its name, and build one-item sale
 * requests. Returns, exchanges and fiado receipts act on the finance entries a sale created. Sales
 * with returns or made by an exchange are refused cancellation. The last class checks the settings
 * endpoints over HTTP.
 */
using System.Net;
using System.Net.Http.Json;
using IxteNo.Services;

namespace IxteNo.Tests;

/// <summary>Sales jobs through their services as DI builds them, on a fresh database.</summary>
public class SalesTests
{
    /// <summary>
    /// Single throws if the name is missing or repeated, so a renamed default method fails the test
    /// here.
    /// </summary>
    private static long Method(Shop shop, string name) => shop.Get<PayMethods>().List().Single(m => m.Name == name).Id;

    private static long Machine(Shop shop)
    {
        var cards = shop.Get<Cards>();
        // The machine name is given with spaces and the later lookups use it trimmed. Its 2 %
        // debit rate produces the fee estimate checked below.
        Assert.Null(cards.Validate(new MachineReq(" Stone ", 1, 2m, 1, 3m, 30, 4m, 30), null, out var ok));
        var id = cards.Create(ok);
        // Creates the machine's pay methods, which the tests then find by name.
        shop.Get<PayMethods>().AutoForMachine(id, ok.Name);
        return id;
    }

    /// <summary>
    /// One item, with no discount or customer; the payments must cover qty × price.
    /// </summary>
    private static SaleReq Sale(long product, decimal qty, decimal price, params SalePayReq[] pays) =>
        new(null, 0, null!, [new SaleItemReq(product, null, null, qty, price)], pays);

    [Fact]
    public void Sale_in_cash_and_card_then_cancel_undoes_it()
    {
        var shop = new Shop();
        Machine(shop);
        var p = shop.Product("Tênis", 50m, cost: 20m, stock: 10);
        // 2 × 50 = 100, paid as 40 cash and 60 debit.
        var (err, id) = shop.Sell(Sale(p, 2, 50m,
            new SalePayReq(null!, 40m, null, MethodId: Method(shop, "Dinheiro")),
            new SalePayReq(null!, 60m, null, MethodId: Method(shop, "Débito Stone"))));
        Assert.Null(err);
        Assert.Equal(8, shop.Balance(p));
        var fin = shop.Get<Finance>().ByRef("venda", id);
        var cash = fin.Single(f => f.MachineId is null);
        var card = fin.Single(f => f.MachineId is not null);
        // Cash is settled at once into account 1. The card entry stays open with a fee of 60 × 2 %
        // = 1.20.
        Assert.Equal(("pago", 40m, 1L), (cash.Status, cash.Amount, cash.AccountId!.Value));
        Assert.Equal(("aberto", 60m, 1.2m), (card.Status, card.Amount, card.FeeEstimate!.Value));

        var sales = shop.Get<Sales>();
        // Cancelling restores the 2 units and marks every finance entry cancelled; a second cancel
        // is refused.
        Assert.Null(sales.Cancel(sales.Get(id)!, "ana"));
        Assert.Equal(10, shop.Balance(p));
        Assert.All(shop.Get<Finance>().ByRef("venda", id), f => Assert.Equal("cancelado", f.Status));
        Assert.NotNull(sales.Cancel(sales.Get(id)!, "ana"));
    }

    [Fact]
    public void Sale_with_too_little_stock_needs_the_negative_stock_setting()
    {
        var shop = new Shop();
        var p = shop.Product("Bolsa", 80m, stock: 1);
        var req = Sale(p, 2, 80m, new SalePayReq("dinheiro", 160m, null));
        // Selling two against one in stock is refused until allow_neg_stock is set to 1, after
        // which the balance goes to −1.
        Assert.StartsWith("Saldo insuficiente", shop.Sell(req).Error);
        shop.Db.Set("allow_neg_stock", "1");
        Assert.True(shop.Get<Sales>().AllowNegative);
        Assert.Null(shop.Sell(req).Error);
        Assert.Equal(-1, shop.Balance(p));
    }

    [Fact]
    public void Draft_becomes_a_sale()
    {
        var shop = new Shop();
        var p = shop.Product("Vestido", 120m, stock: 3);
        var drafts = shop.Get<Drafts>();
        var draft = new DraftReq(Drafts.Orcamento, null, 0, null!, DateTime.Today.AddDays(5).ToString("yyyy-MM-dd"), "Cliente X",
            [new DraftItem(p, null, null, 1, 120m, "Vestido", "", "", null!)]);
        Assert.Null(drafts.Validate(draft));
        // A draft without ValidUntil is invalid.
        Assert.NotNull(drafts.Validate(draft with { ValidUntil = null! }));
        var did = drafts.Create(draft, "ana");
        Assert.Equal(120m, drafts.Get(did)!.Total);
        // DraftId links the sale to the draft; Converted then records the sale on it and takes it
        // out of the open list.
        var (err, sid) = shop.Sell(Sale(p, 1, 120m, new SalePayReq("pix", 120m, 1)) with { DraftId = did });
        Assert.Null(err);
        drafts.Converted(did, sid);
        var done = drafts.Get(did)!;
        Assert.NotEqual("aberto", done.Status);
        Assert.Equal(sid, done.SaleId);
        Assert.Empty(drafts.List(Drafts.Orcamento, false));
    }

    [Fact]
    public void Return_of_one_item_puts_it_back_and_refunds()
    {
        var shop = new Shop();
        var p = shop.Product("Camisa", 50m, stock: 5);
        var sid = shop.Sell(p, 2, 50m);
        var returns = shop.Get<Returns>();
        var item = shop.Db.Query("SELECT id FROM sale_items WHERE sale_id=$s", r => r.GetInt64(0), ("$s", sid)).Single();
        // Returning 3 of the 2 sold is refused, and so is a fiado refund for this sale.
        Assert.NotNull(returns.Create(sid, new ReturnReq([new ReturnItemReq(item, 3)], "", "metodo", Method(shop, "Dinheiro")), "ana", out _));
        Assert.NotNull(returns.Create(sid, new ReturnReq([new ReturnItemReq(item, 1)], "", "fiado", null), "ana", out _));
        // One unit comes back: stock is 5 − 2 + 1 = 4, and a paid payable of 50 refunds it.
        Assert.Null(returns.Create(sid, new ReturnReq([new ReturnItemReq(item, 1)], "tamanho", "metodo", Method(shop, "Dinheiro")), "ana", out var rid));
        Assert.Equal(4, shop.Balance(p));
        var refund = shop.Get<Finance>().ByRef("devolucao", rid).Single();
        Assert.Equal(("pagar", "pago", 50m), (refund.Kind, refund.Status, refund.Amount));
        Assert.True(returns.HasReturns(sid));
        // A sale with a return can no longer be cancelled.
        Assert.NotNull(shop.Get<Sales>().Cancel(shop.Get<Sales>().Get(sid)!, "ana"));
    }

    [Fact]
    public void Return_on_fiado_and_card_credits_the_open_entries()
    {
        var shop = new Shop();
        Machine(shop);
        var p = shop.Product("Calça", 100m, stock: 5);
        var customer = shop.Person("Joana");
        // 200 in total: 100 on fiado for the customer in two installments, and 100 on the credit
        // card.
        var (_, sid) = shop.Sell(Sale(p, 2, 100m,
            new SalePayReq("prazo", 100m, null, 2, DateTime.Today.AddDays(30).ToString("yyyy-MM-dd")),
            new SalePayReq(null!, 100m, null, MethodId: Method(shop, "Crédito Stone"))) with { CustomerId = customer });
        var item = shop.Db.Query("SELECT id FROM sale_items WHERE sale_id=$s", r => r.GetInt64(0), ("$s", sid)).Single();
        // 0.7 of a unit at 100 is 70, credited to the open fiado entries: 100 − 70 leaves 30 open,
        // and the card entry is untouched.
        Assert.Null(shop.Get<Returns>().Create(sid, new ReturnReq([new ReturnItemReq(item, 0.7m)], "", "fiado", null), "ana", out _));
        var fin = shop.Get<Finance>().ByRef("venda", sid);
        Assert.Equal(30m, fin.Where(f => f.MachineId is null && f.Status == "aberto").Sum(f => f.Amount));
        Assert.Equal(100m, fin.Single(f => f.MachineId is not null).Amount);
        // Half a unit, worth 50, returned against the card cuts that entry from 100 to 50.
        Assert.Null(shop.Get<Returns>().Create(sid, new ReturnReq([new ReturnItemReq(item, 0.5m)], "", "cartao", null), "ana", out _));
        Assert.Equal(50m, shop.Get<Finance>().ByRef("venda", sid).Single(f => f.MachineId is not null).Amount);
    }

    [Fact]
    public void Exchange_refunds_the_excess_or_takes_the_rest()
    {
        var shop = new Shop();
        long shirt = shop.Product("Camisa", 50m, stock: 5), cap = shop.Product("Boné", 30m, stock: 5), coat = shop.Product("Casaco", 80m, stock: 5);
        var sid = shop.Sell(shirt, 2, 50m);
        var item = shop.Db.Query("SELECT id FROM sale_items WHERE sale_id=$s", r => r.GetInt64(0), ("$s", sid)).Single();
        var ex = shop.Get<Exchanges>();
        var cash = Method(shop, "Dinheiro");

        // Returning one shirt gives 50 of credit and the cap costs 30. The excess of 20 makes the
        // exchange refused until a refund method is given.
        var cheaper = new ExchangeReq([new ReturnItemReq(item, 1)], "cor", Sale(cap, 1, 30m), null);
        Assert.NotNull(ex.Create(sid, cheaper, "ana", out _, out _, out _, out _));
        Assert.Null(ex.Create(sid, cheaper with { RefundMethodId = cash }, "ana", out var rid, out var nid, out var credit, out var refund));
        Assert.Equal((30m, 20m), (credit, refund));
        Assert.Equal(20m, shop.Get<Finance>().ByRef("devolucao", rid).Single().Amount);
        // Shirt 5 − 2 + 1 = 4 and cap 5 − 1 = 4. The new sale shows the 30 of credit as a troca
        // payment.
        Assert.Equal((4m, 4m), (shop.Balance(shirt), shop.Balance(cap)));
        Assert.Contains(shop.Get<Sales>().Get(nid)!.Payments!, pay => pay.Method == "troca" && pay.Amount == 30m);

        // Returning the next shirt gives another 50 of credit. The coat costs 80, so 30 in cash
        // covers the rest, nothing is refunded, and the new sale totals 80.
        var dearer = new ExchangeReq([new ReturnItemReq(item, 1)], "", Sale(coat, 1, 80m, new SalePayReq("dinheiro", 30m, null)), null);
        Assert.Null(ex.Create(sid, dearer, "ana", out _, out var nid2, out var credit2, out var refund2));
        Assert.Equal((50m, 0m), (credit2, refund2));
        Assert.Equal(80m, shop.Get<Sales>().Get(nid2)!.Total);
        // A sale made by an exchange cannot be cancelled.
        Assert.NotNull(shop.Get<Sales>().Cancel(shop.Get<Sales>().Get(nid2)!, "ana"));
    }

    [Fact]
    public void Fiado_sale_statement_receive_and_undo()
    {
        var shop = new Shop();
        var p = shop.Product("Perfume", 90m, stock: 5);
        var customer = shop.Person("Rosa");
        // 90 on fiado split into three installments, the first due in 30 days.
        var (err, sid) = shop.Sell(Sale(p, 1, 90m, new SalePayReq("prazo", 90m, null, 3, DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"))) with { CustomerId = customer });
        Assert.Null(err);
        // The same sale without a customer is refused.
        Assert.StartsWith("Venda a prazo precisa", shop.Sell(Sale(p, 1, 90m, new SalePayReq("prazo", 90m, null, 1, "2030-01-01"))).Error);
        var fiado = shop.Get<Fiado>();
        Assert.Equal(90m, (decimal)((dynamic)fiado.Customers(null, false)).totalOpen);
        var statement = Shop.J(fiado.Statement(customer)!);
        Assert.Equal((DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), 0m), (statement.GetProperty("nextDue").GetString(), statement.GetProperty("overdueTotal").GetDecimal()));

        // Receiving 100 against 90 open is refused. Receiving 40 leaves 50, which the receipt
        // records as balanceAfter.
        Assert.NotNull(fiado.Receive(new FiadoReceiveReq(customer, 100m, Method(shop, "Dinheiro"), null!, null), "ana", out _));
        Assert.Null(fiado.Receive(new FiadoReceiveReq(customer, 40m, Method(shop, "Dinheiro"), null!, null), "ana", out var rid));
        Assert.Equal(50m, (decimal)((dynamic)fiado.Customers(null, false)).totalOpen);
        Assert.Equal(50m, (decimal)((dynamic)fiado.Receipt(rid)!).balanceAfter);
        // Undo restores the 90 and reopens all three installments.
        Assert.Null(fiado.Undo(rid));
        Assert.Equal(90m, (decimal)((dynamic)fiado.Customers(null, false)).totalOpen);
        Assert.Equal(3, shop.Get<Finance>().ByRef("venda", sid).Count(f => f.Status == "aberto"));
    }

    [Fact]
    public void Commission_report_uses_product_rate_then_seller_rate_less_returns()
    {
        var shop = new Shop();
        shop.Get<Users>().Create("bia", "Bia", "operador", "senha123", false);
        shop.Db.Execute("UPDATE users SET commission_pct=5 WHERE username='bia'");
        long shoe = shop.Product("Sapato", 100m, stock: 10), bag = shop.Product("Bolsa", 200m, stock: 10);
        // The bag's own 10 % rate applies; the shoe has none, so the seller's 5 % is used.
        shop.Db.Execute("UPDATE products SET commission_pct=10 WHERE id=$i", ("$i", bag));
        var (_, sid) = shop.Sell(new SaleReq(null, 30m, null!, [new SaleItemReq(shoe, null, null, 1, 100m), new SaleItemReq(bag, null, null, 1, 200m)],
            [new SalePayReq("dinheiro", 270m, null)], Seller: "bia"));
        var item = shop.Db.Query("SELECT id FROM sale_items WHERE sale_id=$s AND product_id=$p", r => r.GetInt64(0), ("$s", sid), ("$p", shoe)).Single();
        Assert.Null(shop.Get<Returns>().Create(sid, new ReturnReq([new ReturnItemReq(item, 1)], "", "metodo", Method(shop, "Dinheiro")), "ana", out _));

        var rep = Shop.J(shop.Get<Reports>().Commissions(null, null));
        var bia = rep.GetProperty("rows").EnumerateArray().Single();
        Assert.Equal("Bia", bia.GetProperty("name").GetString());
        // base 270 (300 less 10 %), commission 90×5 % + 180×10 % = 22.50; the shoe (90) comes back: −4.50
        Assert.Equal((180m, 18m), (bia.GetProperty("base").GetDecimal(), bia.GetProperty("commission").GetDecimal()));
    }

    [Fact]
    public void Sales_report_totals_and_no_cost_for_a_limited_user()
    {
        var shop = new Shop();
        var p = shop.Product("Relógio", 150m, cost: 60m, stock: 10);
        // Gross 300, discount 20, net 280; cost 2 × 60 = 120 and margin 280 − 120 = 160. The
        // cancelled sale only counts as cancelled.
        shop.Sell(new SaleReq(null, 20m, null!, [new SaleItemReq(p, null, null, 2, 150m)], [new SalePayReq("dinheiro", 280m, null)]));
        var cancelled = shop.Sell(p, 1, 150m);
        shop.Get<Sales>().Cancel(shop.Get<Sales>().Get(cancelled)!, "ana");
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var full = Shop.J(shop.Get<Reports>().Sales(today, today, false));
        Assert.Equal((1, 300m, 20m, 280m, 1, 120m, 160m), (full.GetProperty("count").GetInt32(), full.GetProperty("gross").GetDecimal(), full.GetProperty("discount").GetDecimal(),
            full.GetProperty("net").GetDecimal(), full.GetProperty("cancelled").GetInt32(), full.GetProperty("cost").GetDecimal(), full.GetProperty("margin").GetDecimal()));
        // A limited user still sees net, but cost and margin come back null.
        var limited = Shop.J(shop.Get<Reports>().Sales(today, today, true));
        Assert.Equal(280m, limited.GetProperty("net").GetDecimal());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, limited.GetProperty("cost").ValueKind);
        Assert.Equal(System.Text.Json.JsonValueKind.Null, limited.GetProperty("margin").ValueKind);
    }
}

/// <summary>The sale settings sit outside the licence gate (/api/settings): over HTTP.</summary>
[Collection("app")]
public class SaleSettingsTests(AppFixture app)
{
    [Fact]
    public async Task Each_settings_post_is_read_back_by_its_get()
    {
        var c = await app.Login();
        // The name is sent with spaces and read back trimmed; paper comes back as paperWidth.
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/settings/receipt", new { name = " Loja da Ana ", doc = "11.222.333/0001-81", address = "Rua 1", phone = "63 3333", footer = "Volte sempre", paper = "58" })).StatusCode);
        var receipt = await (await c.GetAsync("/api/settings/receipt")).Body();
        Assert.Equal(("Loja da Ana", "Volte sempre", "58"), (receipt.GetProperty("name").GetString(), receipt.GetProperty("footer").GetString(), receipt.GetProperty("paperWidth").GetString()));

        var label = new LabelCfg("folha", 50, 30, 3, 2, 10, 5, true, true, false, true, true, false);
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/settings/label", label)).StatusCode);
        // LabelCfg is a record, so equality compares every field after the round trip.
        Assert.Equal(label, await (await c.GetAsync("/api/settings/label")).Content.ReadFromJsonAsync<LabelCfg>());

        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/settings/sales", new { allowNegative = true })).StatusCode);
        Assert.True((await (await c.GetAsync("/api/settings/sales")).Body()).GetProperty("allowNegative").GetBoolean());

        // The operador role is refused with 403 when posting the sales setting.
        app.AddUser("vend", "operador");
        Assert.Equal(HttpStatusCode.Forbidden, (await (await app.Login("vend", "senha123")).PostAsJsonAsync("/api/settings/sales", new { allowNegative = false })).StatusCode);
    }
}
