/*
 * Registers the HTTP handlers for stock counts, reports, purchases, settings, sales, returns and
 * exchanges, card machines and reconciliation, the management income statement, transfers, cash
 * openings and closings, accounts, categories, NFC-e, payables and receivables, and product
 * import. Each handler gets its service objects through parameter injection and, when it works on
 * an existing record, loads it first and answers 404 if it is missing. Service methods report
 * failure as a message string, which becomes a 400 with an error field. After a change succeeds, a
 * line is written through Database.Log under the same sector names that ApiSector uses.
 */
using System.Data;
using System.Globalization;
using IxteNo.Services;

internal partial class Program {
    private static void MapRoutes(IEndpointRouteBuilder app) {
        // ---------- Estoque: contagens físicas ----------

        app.MapPost("/api/inventory/{id:long}/count", (long id, InvCountReq r, Inventory iv) => {
            // Each inventory handler loads the count before acting, so Count, Remove, Finish and
            // Cancel are only ever given an existing row.
            InventoryRow? c = iv.Get(id);
            if (c == null) return Results.NotFound();
            // Count returns a message on failure instead of throwing; on success the out value row
            // becomes the response body unchanged.
            string? err = iv.Count(c, r, out object? row);
            if (err != null) return Results.BadRequest(new { error = err });
            return Results.Ok(row);
        });
        // This reuses the count request type, but only ProductId and VariantId are read from it
        // here.
        app.MapPost("/api/inventory/{id:long}/remove", (long id, InvCountReq r, Inventory iv) => {
            InventoryRow? c = iv.Get(id);
            if (c == null) return Results.NotFound();
            // A missing variant id is sent as 0, which stands for the product without a variant.
            string? err = iv.Remove(c, r.ProductId, r.VariantId ?? 0);
            if (err != null) return Results.BadRequest(new { error = err });
            return Results.Ok();
        });
        app.MapPost("/api/inventory/{id:long}/finish", (long id, FinishReq r, Inventory iv, Database d, HttpContext h) => {
            InventoryRow? c = iv.Get(id);
            if (c == null) return Results.NotFound();
            // ZeroUncounted decides whether items never counted are set to zero when stock is
            // adjusted; the log entry is written only after Finish succeeds.
            string? err = iv.Finish(c, r.ZeroUncounted, h.User.Identity?.Name);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("estoque", "Contagem de estoque nº " + id + " concluída: estoque ajustado.");
            return Results.Ok();
        });
        // The DELETE verb calls Cancel, and the log entry records the count as cancelled.
        app.MapDelete("/api/inventory/{id:long}", (long id, Inventory iv, Database d) => {
            InventoryRow? c = iv.Get(id);
            if (c == null) return Results.NotFound();
            string? err = iv.Cancel(c);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("estoque", "Contagem de estoque nº " + id + " cancelada.");
            return Results.Ok();
        });

        // ---------- Relatórios e compras ----------

        app.MapGet("/api/reports/sales", (Reports rp, HttpContext h, string? from, string? to) => rp.Sales(from, to, SellerScope(h)));
        // Stock report looks back 60 days unless told otherwise; purchase suggestions default to
        // 30 days of cover and 7 days of lead time.
        app.MapGet("/api/reports/stock", (Reports rp, HttpContext h, int? days) => rp.Stock(days ?? 60, SellerScope(h)));
        // Unlike the two reports above, suggestions take no SellerScope flag, and cover and lead
        // are passed on without clamping, so zero or negative values reach Suggestions unchanged.
        app.MapGet("/api/reports/suggestions", (Reports rp, int? cover, int? lead) => rp.Suggestions(cover ?? 30, lead ?? 7));
        // The order carries no supplier document, zero extra cost and a fixed note; each line has
        // only product, quantity and unit cost.
        app.MapPost("/api/purchases/from-suggestions", (SugOrderReq r, Purchases pu, Reports rp, Database d, HttpContext h) => { // cria um pedido de compra a partir das sugestões
            // Lines with zero or negative quantity are dropped before validation, so unticked
            // suggestions never become order items; a null item list becomes an empty order, which
            // Validate decides on.
            var items = (r.Items ?? Array.Empty<SugItem>()).Where(i => i.Qty > 0).ToArray();
            var req = new PurchaseReq(r.SupplierId, null, 0, "Gerado pela sugestão de compra.",
                items.Select(i => new PurchaseItemReq(null, i.ProductId, null, i.Qty, i.UnitCost, null, false)).ToArray(), null);
            // Null as the second argument marks a new order, as in plain creation; Validate fills
            // valid with the checked lines that Create then stores.
            var err = pu.Validate(req, null, out var valid);
            if (err != null) return Results.BadRequest(new { error = err });
            // The user name may be null when the identity has none; it is passed to Create as it
            // is.
            long id = pu.Create(req, valid, h.User.Identity?.Name);
            d.Log("compras", "Pedido de compra nº " + id + " criado pela sugestão de compra.");
            return Results.Ok(new { id });
        });
        // The property pattern binds p only when Get returns a non-null order, otherwise 404.
        app.MapGet("/api/purchases/{id:long}", (long id, Purchases pu) => pu.Get(id) is { } p ? Results.Ok(p) : Results.NotFound());
        // Existence is checked first, so an unknown id yields 404 rather than an empty history
        // list.
        app.MapGet("/api/purchases/{id:long}/history", (long id, Purchases pu) => pu.Get(id) == null ? Results.NotFound() : Results.Ok(pu.History(id)));
        app.MapPost("/api/purchases", (PurchaseReq r, Purchases pu, Database d, HttpContext h) => {
            var err = pu.Validate(r, null, out var items);
            if (err != null) return Results.BadRequest(new { error = err });
            long id = pu.Create(r, items, h.User.Identity?.Name);
            d.Log("compras", "Pedido de compra nº " + id + " criado.");
            return Results.Ok(new { id });
        });
        // The order is loaded first because both the status check and Validate need the stored
        // row.
        app.MapPut("/api/purchases/{id:long}", (long id, PurchaseReq r, Purchases pu, Database d) => {
            var p = pu.Get(id);
            if (p == null) return Results.NotFound();
            // Cancelled and received orders are final; the status check happens before validation
            // so no edit reaches them.
            if (p.Status is "cancelado" or "recebido") return Results.BadRequest(new { error = "Este pedido não pode mais ser alterado." });
            // Here Validate receives the stored order, where creation passes null.
            var err = pu.Validate(r, p, out var items);
            if (err != null) return Results.BadRequest(new { error = err });
            pu.Update(p, r, items);
            d.Log("compras", "Pedido de compra nº " + id + " alterado.");
            return Results.Ok();
        });
        // Unlike editing, this handler checks no status itself; Receive decides whether the order
        // can be received and returns the reason when it cannot.
        app.MapPost("/api/purchases/{id:long}/receive", (long id, ReceiveReq r, Purchases pu, Database d, HttpContext h) => {
            var p = pu.Get(id);
            if (p == null) return Results.NotFound();
            var err = pu.Receive(p, r, h.User.Identity?.Name);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("compras", "Recebimento no pedido de compra nº " + id + ".");
            return Results.Ok();
        });
        // As with receiving, the order's status is left for Cancel to judge; only existence is
        // checked here.
        app.MapDelete("/api/purchases/{id:long}", (long id, Purchases pu, Database d) => {
            var p = pu.Get(id);
            if (p == null) return Results.NotFound();
            var err = pu.Cancel(p);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("compras", "Pedido de compra nº " + id + " cancelado.");
            return Results.Ok();
        });

        // ---------- Ajustes ----------
        app.MapGet("/api/settings/receipt", (Database d) => new { name = d.Get("receipt_name") ?? "", doc = d.Get("receipt_doc") ?? "", address = d.Get("receipt_address") ?? "", phone = d.Get("receipt_phone") ?? "", footer = d.Get("receipt_footer") ?? "Obrigado pela preferência!", paperWidth = d.Get("receipt_paper") ?? "80" });

        // A stored label configuration is returned verbatim as JSON; when absent or empty, or if
        // reading throws, the built-in default is sent instead.
        app.MapGet("/api/settings/label", (Database d) => { try { var j = d.Get("label_cfg"); if (!string.IsNullOrEmpty(j)) return Results.Content(j, "application/json"); } catch { } return Results.Json(LabelCfg.Default); });

        // Only the AllowNegative flag of Sales is exposed.
        app.MapGet("/api/settings/sales", (Sales sa) => new { allowNegative = sa.AllowNegative });

        // ---------- Vendas ----------

        app.MapGet("/api/lookup", (string code, Products pr) => { if (pr.Lookup(code) is { } f) return Results.Ok(new { productId = f.product, variantId = f.variant, countId = f.package }); return Results.NotFound(); });
        // Page size is fixed at 25 on both the query and the response, so the client can compute
        // page counts from total.
        app.MapGet("/api/sales", (Sales sa, string? q, string? status, string? from, string? to, int? page) => { var (l, total, paidPage) = sa.Search(q, status, from, to, page ?? 1, 25); return new { items = l, total, pagePaid = paidPage, pageSize = 25 }; });
        // Returns 404 when Get finds no sale for the id.
        app.MapGet("/api/sales/{id:long}", (long id, Sales sa) => sa.Get(id) is { } s ? Results.Ok(s) : Results.NotFound());
        app.MapPost("/api/sales", (SaleReq r, Sales sa, Drafts dr, Database d, HttpContext h) => {
            // "troca" is reserved for exchange credit created by the exchange endpoint; accepting
            // it here would let a plain sale be paid with credit that no return produced.
            if (r.Payments != null && r.Payments.Any(p => p.Method == "troca")) return Results.BadRequest(new { error = "Forma de pagamento inválida." });
            // Resolve may rewrite the request, and everything after works on the resolved copy, so
            // validation and creation see the same data.
            var resolveErr = sa.Resolve(r, out var resolved); if (resolveErr != null) return Results.BadRequest(new { error = resolveErr }); r = resolved;
            // Validate hands back two computed amounts, sub and tot, which are passed to Create
            // unchanged; tot is also the amount the log line shows.
            var err = sa.Validate(r, out var sub, out var tot);
            if (err != null) return Results.BadRequest(new { error = err });
            // The user name may be null and is passed on as it is.
            long id = sa.Create(r, sub, tot, h.User.Identity?.Name);
            // The draft is marked converted only after the sale row exists, so a failed sale
            // leaves the draft usable.
            if (r.DraftId is > 0) dr.Converted(r.DraftId.Value, id);
            // The total is formatted with the invariant culture and the dot is then swapped for a
            // comma, giving "R$ 12,50" in the log regardless of the server's culture settings.
            d.Log("vendas", "Venda nº " + id + " concluída (R$ " + tot.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + ").");
            // Only the new sale's id is returned; the client fetches details through the GET
            // route.
            return Results.Ok(new { id });
        });
        // One Create call makes both the return and the new sale, handing back the return id ret,
        // the new sale id nid and the amounts rev and net.
        app.MapPost("/api/sales/{id:long}/exchange", (long id, ExchangeReq r, Exchanges ex, Database d, HttpContext h) => {
            var err = ex.Create(id, r, h.User.Identity?.Name, out long ret, out long nid, out decimal rev, out decimal net);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("vendas", "Troca: venda nº " + id + " → venda nº " + nid + " (devolução nº " + ret + ").");
            // returnTotal adds both amounts: rev 30 and net 20 give returnTotal 50 and netTotal
            // 20.
            return Results.Ok(new { returnId = ret, saleId = nid, returnTotal = rev + net, netTotal = net });
        });
        // Info returns null for an unknown id, which becomes 404.
        app.MapGet("/api/returns/{id:long}", (long id, Returns rt) => rt.Info(id) is { } info ? Results.Ok(info) : Results.NotFound());
        // The route id is the sale's id; the new return's id comes back in retId, and the log
        // names both.
        app.MapPost("/api/returns/{id:long}", (long id, ReturnReq r, Returns rt, Database d, HttpContext h) => {
            string? err = rt.Create(id, r, h.User.Identity?.Name, out long retId);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("vendas", "Devolução nº " + retId + " registrada na venda nº " + id + ".");
            return Results.Ok(new { id = retId });
        });
        // The sale is loaded first so an unknown id gives 404; Cancel then gets the row and the
        // user name.
        app.MapDelete("/api/sales/{id:long}", (long id, Sales sa, Database d, HttpContext h) => {
            SaleRow? s = sa.Get(id);
            if (s == null) return Results.NotFound();
            string? err = sa.Cancel(s, h.User.Identity?.Name);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("vendas", "Venda nº " + id + " cancelada.");
            return Results.Ok();
        });

        // ---------- Financeiro: maquininhas, recebíveis e conciliação de cartão ----------

        app.MapGet("/api/machines", (Cards cd) => cd.Machines());
        app.MapPost("/api/machines", (MachineReq r, Cards cd, PayMethods pm, Database d) => {
            // Validate returns a checked copy in ok, and ok, not r, is used for creation, the
            // automatic payment method and the log.
            string? err = cd.Validate(r, null, out MachineReq ok);
            if (err != null) return Results.BadRequest(new { error = err });
            long id = cd.Create(ok);
            // A payment method for the new machine is created right after the machine itself, so
            // it is selectable at the till immediately; editing a machine does not create another.
            pm.AutoForMachine(id, ok.Name);
            d.Log("financeiro", "Maquininha \"" + ok.Name + "\" criada.");
            return Results.Ok(new { id });
        });
        app.MapPut("/api/machines/{id:long}", (long id, MachineReq r, Cards cd, Database d) => {
            // Validate gets the machine's id here and null on creation.
            if (cd.Machine(id) == null) return Results.NotFound();
            string? err = cd.Validate(r, id, out MachineReq ok);
            if (err != null) return Results.BadRequest(new { error = err });
            cd.Update(id, ok);
            d.Log("financeiro", "Maquininha \"" + ok.Name + "\" alterada.");
            return Results.Ok();
        });

        app.MapGet("/api/finance/card", (Cards cd, long? machine) => {
            // Pending returns the rows with two totals, gross and net, which are sent together in
            // one object.
            var (rows, gross, net) = cd.Pending(machine);
            return Results.Ok(new { rows, gross, net });
        });
        app.MapGet("/api/finance/card/batches", (Cards cd) => cd.Batches());
        app.MapPost("/api/finance/card/settle", (SettleReq r, Cards cd, Database d, HttpContext h) => {
            // Settle yields the new batch id through out, and that id is what the log and the
            // response show.
            string? err = cd.Settle(r, h.User.Identity?.Name, out long id);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Conciliação de cartão nº " + id + ".");
            return Results.Ok(new { id });
        });
        app.MapDelete("/api/finance/card/{id:long}", (long id, Cards cd, Database d) => {
            // No lookup happens first, so an unknown id reaches Undo, and any error it returns
            // becomes 400 rather than 404.
            string? err = cd.Undo(id);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Conciliação de cartão nº " + id + " desfeita.");
            return Results.Ok();
        });

        // ---------- Financeiro: DRE gerencial ----------

        app.MapGet("/api/finance/dre", (Dre dr, string? month) => {
            // An unparsable or missing month falls back to the current month, so the report never
            // fails on bad input; "2024-03" becomes 2024-03-01 and is normalised to the first day.
            var m = DateTime.TryParse(month + "-01", out var x) ? new DateTime(x.Year, x.Month, 1) : new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // Months are keyed as "yyyy-MM"; for a selected month of January 2024, AddMonths(-1)
            // crosses the year and the previous key is "2023-12".
            var cur = dr.Month(m.ToString("yyyy-MM"));
            var prevRow = dr.Month(m.AddMonths(-1).ToString("yyyy-MM"));
            // The projection is computed against the real current date, not the selected month, so
            // it reflects how much of today's month has elapsed.
            var proj = Dre.MonthProjection(cur, DateTime.Now);
            // Twelve months ending at the selected one, oldest first: i runs 0..11, so offsets go
            // from -11 up to 0, e.g. for March the series spans April of the previous year through
            // March.
            var trend = Enumerable.Range(0, 12).Select(i => m.AddMonths(i - 11)).Select(d => dr.Month(d.ToString("yyyy-MM"))).Select(x => new { x.Month, x.ReceitaLiquida, x.Saidas, x.Resultado }).ToList();
            // The response bundles the selected month, the one before it, the projection and the
            // twelve-month series.
            return Results.Ok(new { cur, prev = prevRow, proj, trend });
        });
        // The year defaults to the current one, and the current date is passed alongside it.
        app.MapGet("/api/finance/dre/year", (Dre dr, int? year) => dr.Year(year ?? DateTime.Now.Year, DateTime.Now));

        // ---------- Financeiro: transferências entre contas ----------

        app.MapGet("/api/finance/transfers", (Cash ca) => ca.Transfers(100));
        app.MapPost("/api/finance/transfers", (TransferReq r, Cash ca, Database d, HttpContext h) => {
            // This Transfer overload takes a request and yields the new id; the overload taking a
            // long loads an existing transfer.
            string? err = ca.Transfer(r, h.User.Identity?.Name, out long id);
            if (err != null) return Results.BadRequest(new { error = err });
            // Same invariant-then-comma formatting as the sale log, so amounts read the same
            // across log entries.
            d.Log("financeiro", "Transferência nº " + id + " de R$ " + r.Amount.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " entre contas.");
            return Results.Ok(new { id });
        });
        app.MapDelete("/api/finance/transfers/{id:long}", (long id, Cash ca, Database d) => {
            // The lookup overload returns null for an unknown id, which becomes 404 before
            // UndoTransfer runs.
            TransferRow? t = ca.Transfer(id);
            if (t == null) return Results.NotFound();
            string? err = ca.UndoTransfer(t);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Transferência nº " + id + " desfeita.");
            return Results.Ok();
        });

        // ---------- Caixa: aberturas e fechamentos de caixa ----------

        app.MapGet("/api/cash/day", (Cash ca, Finance fi, long? account, string? day) =>
            Results.Ok(ca.Day(account is > 0 ? account.Value : fi.DefaultAccountId(), day)));
        // The limit is clamped to 1..365, so zero, negative or huge values still return a bounded
        // list; 60 when omitted.
        app.MapGet("/api/cash/openings", (Cash ca, int? limit) => ca.Openings(limit: Math.Clamp(limit ?? 60, 1, 365)));
        // Open yields the new opening's id, which is used in the log line and the response.
        app.MapPost("/api/cash/openings", (CashOpenReq r, Cash ca, Database d, HttpContext h) => {
            string? err = ca.Open(r, h.User.Identity?.Name, out long id);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Caixa aberto (abertura nº " + id + ").");
            return Results.Ok(new { id });
        });
        app.MapDelete("/api/cash/openings/{id:long}", (long id, Cash ca, Database d) => {
            // The opening is loaded first so an unknown id gives 404; UndoOpening gets the loaded
            // row.
            OpeningRow? o = ca.Opening(id);
            if (o == null) return Results.NotFound();
            string? err = ca.UndoOpening(o);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Abertura de caixa nº " + id + " desfeita.");
            return Results.Ok();
        });
        // Closings use the same 1..365 clamp and 60 default as openings.
        app.MapGet("/api/cash/closings", (Cash ca, int? limit) => ca.Closings(limit: Math.Clamp(limit ?? 60, 1, 365)));
        app.MapPost("/api/cash/closings", (CloseReq r, Cash ca, Database d, HttpContext h) => {
            string? err = ca.Close(r, h.User.Identity?.Name, out long id);
            if (err != null) return Results.BadRequest(new { error = err });
            // The log quotes r.Day straight from the request, as the client sent it.
            d.Log("financeiro", "Caixa de " + r.Day + " fechado (fechamento nº " + id + ").");
            return Results.Ok(new { id });
        });
        app.MapPost("/api/cash/closings/{id:long}/reopen", (long id, Cash ca, Database d, HttpContext h) => {
            // Reopen gets the loaded closing and the user name; an unknown id stops at 404 first.
            ClosingRow? c = ca.Closing(id);
            if (c == null) return Results.NotFound();
            string? err = ca.Reopen(c, h.User.Identity?.Name);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Fechamento de caixa nº " + id + " reaberto.");
            return Results.Ok();
        });

        // ---------- Financeiro: visão geral, contas e categorias ----------

        app.MapGet("/api/finance/overview", (Finance fi, string? month) => fi.Overview(month));

        // ApiAlt also lets vendas reach this route, so such users still get the account list, but
        // each record is copied with the with expression and both balances set to 0, leaving the
        // other fields intact.
        app.MapGet("/api/finance/accounts", (Finance fi, HttpContext h) =>
            // Saldos das contas são dados sensíveis: só leitores do Financeiro os veem.
            Users.Level(h.User, "financeiro") < 1
                ? fi.Accounts().Select(a => a with { InitialBalance = 0m, Balance = 0m }).ToList()
                : fi.Accounts());
        app.MapPost("/api/finance/accounts", (AccountReq r, Finance fi, PayMethods pm, Database d) => {
            // ValidateAccount returns the checked copy in ok, which is used for creation, the
            // automatic payment method and the log.
            string? err = fi.ValidateAccount(r, null, out AccountReq ok);
            if (err != null) return Results.BadRequest(new { error = err });
            long id = fi.CreateAccount(ok);
            // Likewise a payment method is created for every new account, using its kind; editing
            // does not repeat this.
            pm.AutoForAccount(id, ok.Name, ok.Kind);
            d.Log("financeiro", "Conta \"" + ok.Name + "\" criada.");
            return Results.Ok(new { id });
        });
        app.MapPut("/api/finance/accounts/{id:long}", (long id, AccountReq r, Finance fi, Database d) => {
            // Existence is checked before validation, so an unknown id is 404 even when the body
            // is also invalid.
            if (fi.Account(id) == null) return Results.NotFound();
            string? err = fi.ValidateAccount(r, id, out AccountReq ok);
            if (err != null) return Results.BadRequest(new { error = err });
            fi.UpdateAccount(id, ok);
            d.Log("financeiro", "Conta \"" + ok.Name + "\" alterada.");
            return Results.Ok();
        });

        // Without the active flag, false is passed to Categories.
        app.MapGet("/api/finance/categories", (Finance fi, string? kind, bool? active) => fi.Categories(kind, active ?? false));
        app.MapPost("/api/finance/categories", (CategoryReq r, Finance fi, Database d) => {
            // The category flow mirrors accounts: validate into ok, then create from ok and log
            // its name.
            string? err = fi.ValidateCategory(r, null, out CategoryReq ok);
            if (err != null) return Results.BadRequest(new { error = err });
            long id = fi.CreateCategory(ok);
            d.Log("financeiro", "Categoria \"" + ok.Name + "\" criada.");
            return Results.Ok(new { id });
        });
        app.MapPut("/api/finance/categories/{id:long}", (long id, CategoryReq r, Finance fi, Database d) => {
            // Like accounts, an unknown id is 404 before the body is validated.
            if (fi.Category(id) == null) return Results.NotFound();
            string? err = fi.ValidateCategory(r, id, out CategoryReq ok);
            if (err != null) return Results.BadRequest(new { error = err });
            fi.UpdateCategory(id, ok);
            d.Log("financeiro", "Categoria \"" + ok.Name + "\" alterada.");
            return Results.Ok();
        });

        // ---------- Fiscal: NFC-e das vendas (configuração em MapAdmin) ----------

        app.MapGet("/api/fiscal/nfce/env", (Nfce n) => { var c = n.Config(); return new { enabled = c.Enabled, env = c.Env, serie = c.Serie }; });
        // filter and limit are passed through unchanged, null included.
        app.MapGet("/api/fiscal/nfce/list", (Nfce n, string? filter, int? limit) => n.List(filter, limit));
        // The route id is the sale's id; Get returns null when no document is found for it.
        app.MapGet("/api/sales/{id:long}/nfce", (long id, Nfce n) => n.Get(id) is { } doc ? Results.Ok(doc) : Results.NotFound());
        app.MapPost("/api/sales/{id:long}/nfce", async (long id, Nfce n, HttpContext h) => {
            // Unlike most handlers, a missing user name becomes an empty string here instead of
            // null.
            NfceResult res = await n.Emit(id, h.User.Identity?.Name ?? "");
            // On failure the 400 carries both the error and doc, so the client also gets the
            // document's state.
            return res.Ok ? Results.Ok(res) : Results.BadRequest(new { error = res.Error, doc = res.Doc });
        });
        app.MapPost("/api/fiscal/nfce/{id:long}/cancel", async (long id, NfceCancelReq r, Nfce n) => {
            // This id sits under the fiscal prefix, not the sale prefix, and is passed to Cancel
            // together with the reason.
            NfceResult res = await n.Cancel(id, r.Reason);
            return res.Ok ? Results.Ok(res) : Results.BadRequest(new { error = res.Error, doc = res.Doc });
        });
        app.MapGet("/api/fiscal/nfce/{id:long}/print", (long id, Nfce n) => n.Print(id) is { } p ? Results.Ok(p) : Results.NotFound());

        // ---------- Financeiro: contas a pagar e a receber ----------

        app.MapGet("/api/finance", (Finance fi, string? kind, string? q, string? status, string? from, string? to, long? category, int? page) => {
            // Any kind other than "receber", including none or a misspelling, lists payables;
            // pages hold 50 rows.
            var (rows, total, sum) = fi.Search(kind == "receber" ? "receber" : "pagar", q, status, from, to, page ?? 1, 50, category);
            return new { rows, total, sum, pageSize = 50 };
        });
        app.MapPost("/api/finance", (FinReq r, string? kind, Finance fi, Database d, HttpContext h) => {
            // Unlike the search above, creation has no fallback kind: anything but "pagar" or
            // "receber" is rejected.
            if (kind is not ("pagar" or "receber")) return Results.BadRequest(new { error = "Tipo de lançamento inválido." });
            // The second argument is true on creation and false on update.
            string? err = fi.Validate(r, true, kind, out FinReq ok);
            if (err != null) return Results.BadRequest(new { error = err });
            // A schedule with at least one entry goes to CreateSchedule with each entry's amount
            // and due date; otherwise Create splits by Installments. Both return a collection
            // whose Count the log reports, e.g. "(3 parcela(s))".
            var ids = ok.Schedule is { Length: > 0 }
                ? fi.CreateSchedule(kind, ok.PersonId, ok.Description, ok.Schedule.Select(x => (x.Amount, x.Due)).ToArray(), ok.Note, null, null, h.User.Identity?.Name, ok.CategoryId)
                : fi.Create(kind, ok.PersonId, ok.Description, ok.Amount, ok.DueDate, ok.Installments, ok.Note, null, null, h.User.Identity?.Name, ok.CategoryId);
            d.Log("financeiro", "Conta a " + kind + " \"" + ok.Description + "\" lançada (" + ids.Count + " parcela(s)).");
            return Results.Ok(new { ids });
        });
        app.MapPut("/api/finance/{id:long}", (long id, FinReq r, Finance fi, Database d) => {
            FinRow? f = fi.Get(id);
            if (f == null) return Results.NotFound();
            // The ?? chain runs Update only when Validate returns null, so the first error wins;
            // the kind comes from the stored row, not the request.
            string? err = fi.Validate(r, false, f.Kind, out FinReq ok) ?? fi.Update(f, ok);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Lançamento nº " + id + " alterado.");
            return Results.Ok();
        });
        app.MapPost("/api/finance/{id:long}/pay", (long id, PayReq r, Finance fi, Database d) => {
            FinRow? f = fi.Get(id);
            if (f == null) return Results.NotFound();
            // Pay receives the loaded row and the request; a null result means the entry was
            // settled and gets logged.
            string? err = fi.Pay(f, r);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Lançamento nº " + id + " baixado.");
            return Results.Ok();
        });
        app.MapPost("/api/finance/{id:long}/unpay", (long id, Finance fi, Database d) => {
            FinRow? f = fi.Get(id);
            if (f == null) return Results.NotFound();
            // Unpay gets only the row; its error, if any, becomes 400 and nothing is logged.
            string? err = fi.Unpay(f);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Baixa do lançamento nº " + id + " estornada.");
            return Results.Ok();
        });
        app.MapDelete("/api/finance/{id:long}", (long id, Finance fi, Database d) => {
            FinRow? f = fi.Get(id);
            if (f == null) return Results.NotFound();
            // Cancel works on the loaded row; the log is written only after it succeeds.
            string? err = fi.Cancel(f);
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("financeiro", "Lançamento nº " + id + " cancelado.");
            return Results.Ok();
        });
        // Setting a category writes no log entry, unlike the other finance changes.
        app.MapPost("/api/finance/{id:long}/category", (long id, CatSetReq r, Finance fi) => {
            FinRow? f = fi.Get(id);
            if (f == null) return Results.NotFound();
            string? err = fi.SetCategory(f, r.CategoryId);
            return err != null ? Results.BadRequest(new { error = err }) : Results.Ok();
        });
        app.MapDelete("/api/finance/categories/{id:long}", (long id, Finance fi, Database d) => {
            CategoryRow? c = fi.Category(id);
            if (c == null) return Results.NotFound();
            string? err = fi.DeleteCategory(c);
            if (err != null) return Results.BadRequest(new { error = err });
            // The name comes from the row loaded before deletion, so the log can still show it.
            d.Log("financeiro", "Categoria \"" + c.Name + "\" excluída.");
            return Results.Ok();
        });

        // Lida também pela tela de venda; gravar é só do administrador (MapAdmin).
        app.MapGet("/api/pay-methods", (PayMethods pm, bool? all) => pm.List(onlyActive: all != true));

        // ---------- Estoque: produtos, etiquetas internas e importação ----------

        app.MapGet("/api/products", (Products pr, string? q, long? group, string? status, int? page) => {
            // Page size is fixed at 25 on both the query and the response.
            var (rows, total) = pr.Search(q, group, status, page ?? 1, 25);
            return new { rows, total, pageSize = 25 };
        });
        app.MapGet("/api/products/{id:long}", (long id, Products pr) => pr.Get(id) is { } p ? Results.Ok(p) : Results.NotFound());
        app.MapPost("/api/products", (ProductReq r, Products pr, Database d) => {
            // Validate returns the checked copy ok, whose name is used for creation and the log.
            string? err = pr.Validate(r, null, out ProductReq ok);
            if (err != null) return Results.BadRequest(new { error = err });
            long id = pr.Create(ok);
            d.Log("estoque", "Produto \"" + ok.Name + "\" cadastrado.");
            return Results.Ok(new { id });
        });
        app.MapPut("/api/products/{id:long}", (long id, ProductReq r, Products pr, Database d) => {
            if (pr.Get(id) == null) return Results.NotFound();
            // Validate receives the product's id here and null on creation.
            string? err = pr.Validate(r, id, out ProductReq ok);
            if (err != null) return Results.BadRequest(new { error = err });
            pr.Update(id, ok);
            d.Log("estoque", "Produto \"" + ok.Name + "\" alterado.");
            return Results.Ok();
        });
        app.MapPost("/api/products/{id:long}/active", (long id, ActiveReq r, Products pr, Database d) => {
            ProductRow? p = pr.Get(id);
            if (p == null) return Results.NotFound();
            // SetActive returns no error; the log takes the name from the stored row, since the
            // request carries only the flag.
            pr.SetActive(id, r.Active);
            d.Log("estoque", "Produto \"" + p.Name + "\" " + (r.Active ? "reativado." : "inativado."));
            return Results.Ok();
        });
        // The count from the body is passed to NextBarcodes as is, and its result is the response.
        app.MapPost("/api/barcodes/next", (CountReq r, Products pr) => pr.NextBarcodes(r.Count));

        // Encoding.UTF8.GetBytes emits no byte-order mark, so the file holds only the template
        // text.
        app.MapGet("/api/products/import/template", () =>
            Results.File(System.Text.Encoding.UTF8.GetBytes(ProductImport.Template()), "text/csv", "modelo-produtos.csv"));
        app.MapPost("/api/products/import/parse", async (HttpContext h, ProductImport im, string? filename) => {
            using var mem = new MemoryStream();
            // The whole raw body is copied into memory before parsing; the file name comes from
            // the query string, "" when absent.
            await h.Request.Body.CopyToAsync(mem);
            var (err, token, headers, preview) = im.Parse(mem.ToArray(), filename ?? "");
            if (err != null) return Results.BadRequest(new { error = err });
            // Guess is computed from the parsed headers and sent with the token and preview.
            return Results.Ok(new { token, headers, preview, guess = ProductImport.Guess(headers) });
        });
        app.MapPost("/api/products/import/plan", (ImportReq r, ProductImport im) => {
            // Plan reports errors like Run but writes no log entry; Run logs once after it
            // succeeds.
            var (err, plan) = im.Plan(r);
            return err != null ? Results.BadRequest(new { error = err }) : Results.Ok(plan);
        });
        app.MapPost("/api/products/import/run", (ImportReq r, ProductImport im, Database d, HttpContext h) => {
            // Run gets the user name, or "" when the identity has none.
            var (err, result) = im.Run(r, h.User.Identity?.Name ?? "");
            if (err != null) return Results.BadRequest(new { error = err });
            d.Log("estoque", "Produtos importados de planilha.");
            return Results.Ok(result);
        });
    }
}
