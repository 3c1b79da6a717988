/*
 * Exercises purchase orders, the stock report and purchase suggestions through services on a fresh
 * Shop database. An order is validated into item lines and created, then received in one or more
 * receipts that add stock in product units, set the unit cost and create payables. The status
 * moves from parcial to recebido, and cancel is refused once a receipt exists. Suggestions weigh
 * recent daily sales against balance and quantities already on order, so an order created from
 * them lowers later suggestions.
 */
using IxteNo.Services;

namespace IxteNo.Tests;

/// <summary>Purchasing jobs through their services as DI builds them, on a fresh database.</summary>
public class PurchaseTests
{
    [Fact]
    public void Order_partial_receipt_then_rest_received()
    {
        var shop = new Shop();
        var supplier = shop.Person("Distribuidora");
        var products = shop.Get<Products>();
        // Sold by the unit at 3.00, with a box package of 12.
        var pen = new ProductReq(null!, null!, "Caneta", null, "UN", null!, null!, null, 3m, null, false, null!, null!, null!, null!, null!, null!, null!,
            Packages: [new PackageReq(null, "Caixa c/ 12", 12, null, null)]);
        Assert.Null(products.Validate(pen, null, out var ok));
        var penId = products.Create(ok);
        var box = products.Get(penId)!.Packages!.Single().Id;
        var glue = shop.Product("Cola", 5m);
        var pu = shop.Get<Purchases>();

        // Three boxes at 24 ordered through the box package, two units of glue at 2.50, and a
        // zero-quantity glue line that Validate drops, leaving two items.
        var req = new PurchaseReq(supplier, null!, 6m, "teste", [
            new PurchaseItemReq(null, penId, null, 3, 24m, box, true),
            new PurchaseItemReq(null, glue, null, 2, 2.5m),
            new PurchaseItemReq(null, glue, null, 0, 1m)]);
        Assert.Null(pu.Validate(req, null, out var items));
        Assert.Equal(2, items.Length);
        var id = pu.Create(req, items, "ana");
        var order = pu.Get(id)!;
        var penLine = order.Items.Single(i => i.ProductId == penId);

        // Receiving 4 boxes against an order of 3 is refused.
        Assert.NotNull(pu.Receive(order, new ReceiveReq([new ReceiveLine(penLine.Id, 4)], false), "ana"));
        // One box arrives: 12 units enter stock at a unit cost of 24 / 12 = 2.00. The payable of
        // 30, matching the box's 24 plus the request's 6, is split into two of 15.
        Assert.Null(pu.Receive(order, new ReceiveReq([new ReceiveLine(penLine.Id, 1)], true, true, 2, "2026-12-20"), "ana"));
        order = pu.Get(id)!;
        Assert.Equal("parcial", order.Status);
        Assert.Equal(12, shop.Balance(penId));
        Assert.Equal(2m, products.Get(penId)!.CostPrice);
        var payables = shop.Get<Finance>().ByRef("compra", id);
        Assert.Equal([15m, 15m], payables.Select(f => f.Amount));
        Assert.All(payables, f => Assert.Equal("pagar", f.Kind));
        // Cancelling is refused once goods have been received.
        Assert.NotNull(pu.Cancel(order));

        // The rest is each line's ordered minus received quantity: 2 boxes and 2 units of glue.
        var rest = order.Items.Select(i => new ReceiveLine(i.Id, i.Qty - i.Received)).ToArray();
        Assert.Null(pu.Receive(order, new ReceiveReq(rest, false), "ana"));
        order = pu.Get(id)!;
        Assert.Equal("recebido", order.Status);
        // 3 boxes × 12 gives 36 units in total.
        Assert.Equal((36m, 2m), (shop.Balance(penId), shop.Balance(glue)));
        // Receiving the same rest again is refused, as nothing is outstanding.
        Assert.NotNull(pu.Receive(order, new ReceiveReq(rest, false), "ana"));
        Assert.NotEmpty(((dynamic)pu.History(id)).receipts);
    }

    [Fact]
    public void Order_without_receipt_can_be_cancelled()
    {
        var shop = new Shop();
        var pu = shop.Get<Purchases>();
        var req = new PurchaseReq(shop.Person("Fornecedor"), null!, 0, null!, [new PurchaseItemReq(null, shop.Product("Sal", 2m), null, 1, 1m)]);
        Assert.Null(pu.Validate(req, null, out var items));
        var id = pu.Create(req, items, "ana");
        // Without a receipt, the cancel succeeds and any later receipt is refused.
        Assert.Null(pu.Cancel(pu.Get(id)!));
        Assert.Equal("cancelado", pu.Get(id)!.Status);
        Assert.NotNull(pu.Receive(pu.Get(id)!, new ReceiveReq([new ReceiveLine(pu.Get(id)!.Items[0].Id, 1)], false), "ana"));
    }

    [Fact]
    public void Stock_report_balance_below_minimum_and_cost_only_when_allowed()
    {
        var shop = new Shop();
        // Balance 3 − 1 sold = 2, below its minimum of 5, valued at 2 × cost 4 = 8.
        var low = shop.Product("Açúcar", 6m, cost: 4m, stock: 3, min: 5);
        var coffee = shop.Product("Café", 12m, cost: 8m, stock: 10, min: 5);
        shop.Sell(low, 1, 6m);
        // Café: 4 sold today and 2 of them returned, 1 sold 59 days ago (inside), 1 sold 60 days ago (outside).
        var sid = shop.Sell(coffee, 4, 12m);
        var item = shop.Db.Query("SELECT id FROM sale_items WHERE sale_id=$s", r => r.GetInt64(0), ("$s", sid)).Single();
        var cash = shop.Get<PayMethods>().List().Single(m => m.Name == "Dinheiro").Id;
        Assert.Null(shop.Get<Returns>().Create(sid, new ReturnReq([new ReturnItemReq(item, 2)], "", "metodo", cash), "ana", out _));
        // Backdates one single-unit sale by 59 days and another by 60, using SQLite's datetime
        // modifier on local time, to test the edge of the report window.
        foreach (var days in new[] { 59, 60 })
            shop.Db.Execute("UPDATE sales SET created_at=datetime('now','localtime',$d) WHERE id=$s", ("$d", $"-{days} days"), ("$s", shop.Sell(coffee, 1, 12m)));
        // With a 60-day window, coffee's sold count is 4 − 2 returned + 1 = 3 and its balance is
        // 10 − 4 + 2 − 1 − 1 = 6. Total stock value is 8 + 6 × 8 = 56.
        var full = Shop.J(shop.Get<Reports>().Stock(60, false));
        var row = full.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("id").GetInt64() == low);
        Assert.Equal((2m, true, 1m, 8m), (row.GetProperty("balance").GetDecimal(), row.GetProperty("below").GetBoolean(), row.GetProperty("sold").GetDecimal(), row.GetProperty("value").GetDecimal()));
        var coffeeRow = full.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("id").GetInt64() == coffee);
        Assert.Equal((6m, 3m), (coffeeRow.GetProperty("balance").GetDecimal(), coffeeRow.GetProperty("sold").GetDecimal()));
        Assert.Equal(1, full.GetProperty("below").GetInt32());
        Assert.Equal(56m, full.GetProperty("value").GetDecimal());
        // For a limited user, every row's cost and the overall value come back null.
        var limited = Shop.J(shop.Get<Reports>().Stock(60, true));
        Assert.All(limited.GetProperty("rows").EnumerateArray(), r => Assert.Equal(System.Text.Json.JsonValueKind.Null, r.GetProperty("cost").ValueKind));
        Assert.Equal(System.Text.Json.JsonValueKind.Null, limited.GetProperty("value").ValueKind);
    }

    [Fact]
    public void Suggestion_covers_sales_and_the_order_from_it_holds_it()
    {
        var shop = new Shop();
        var supplier = shop.Person("Atacado");
        // 62 in stock minus 60 sold leaves 2.
        var rice = shop.Product("Arroz", 25m, cost: 18m, stock: 62);
        shop.Product("Parado", 5m, stock: 50);
        shop.Sell(rice, 60, 25m);
        var reports = shop.Get<Reports>();
        // Only the rice qualifies; the product with no sales gets no row. Its daily rate of 1
        // matches 60 sold divided by 60, and the suggestion is (30 + 7) × 1 − 2 = 35.
        var row = Assert.Single(reports.Suggestions(30, 7));
        Assert.Equal((rice, 2m, 1m, 35m, 18m), (row.Id, row.Balance, row.Daily, row.Suggested, row.Cost));

        // POST /api/purchases/from-suggestions: the chosen rows, zero quantities dropped.
        var chosen = new[] { new SugItem(row.Id, row.Suggested, row.Cost), new SugItem(row.Id, 0, 1) }.Where(i => i.Qty > 0).ToArray();
        var req = new PurchaseReq(supplier, null!, 0, "Gerado pela sugestão de compra.",
            chosen.Select(i => new PurchaseItemReq(null, i.ProductId, null, i.Qty, i.UnitCost, null, false)).ToArray(), null!);
        var pu = shop.Get<Purchases>();
        Assert.Null(pu.Validate(req, null, out var items));
        var id = pu.Create(req, items, "ana");
        Assert.Equal(35m, pu.Get(id)!.Items.Single().Qty);
        // The 35 on order now covers the need of 37. At 40 + 7 the need of 47 exceeds 2 + 35, so a
        // row returns, carrying the open order's supplier.
        Assert.Empty(reports.Suggestions(30, 7));
        Assert.Equal("Atacado", Assert.Single(reports.Suggestions(40, 7)).Supplier);
    }

    [Fact]
    public void Suggestion_need_comes_from_the_unrounded_daily_rate()
    {
        var shop = new Shop();
        var beans = shop.Product("Feijão", 9m, stock: 50);
        shop.Sell(beans, 40, 9m);
        var pu = shop.Get<Purchases>();
        var req = new PurchaseReq(shop.Person("Atacado"), null!, 0, null!, [new PurchaseItemReq(null, beans, null, 5, 6m)]);
        Assert.Null(pu.Validate(req, null, out var items));
        pu.Create(req, items, "ana");
        var reports = shop.Get<Reports>();
        // Daily is 40 / 60, shown as 0.6667. For 30 days the need is 20; minus balance 10 and the
        // 5 on order, that gives 5.
        Assert.Equal((0.6667m, 5m), (reports.Suggestions(30, 0).Single().Daily, reports.Suggestions(30, 0).Single().Suggested));
        // For 45 + 15 days, the need is exactly 40 only with the unrounded rate; the rounded
        // 0.6667 would give 40.002. 40 − 10 − 5 = 25.
        Assert.Equal(25m, reports.Suggestions(45, 15).Single().Suggested);
    }
}
