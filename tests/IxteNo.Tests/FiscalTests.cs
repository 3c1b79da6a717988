/*
 * Runs the company fiscal data and NFC-e services against a local Python SEFAZ simulator, which
 * SefazStub starts once per test class and shares through its Url. Most tests build a fresh Shop,
 * save the company data and point the NFC-e config at the stub through Ready, then sell and emit.
 * The services return null for success and a message for failure. Order matters: company data and
 * config must be saved before Emit, and an authorised NFC-e must be cancelled before its sale can
 * be. The last class checks the config over HTTP, outside the licence gate.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using IxteNo.Services;

namespace IxteNo.Tests;

/// <summary>The SEFAZ stand-in from stubs/, on a free port.</summary>
public sealed class SefazStub : IAsyncLifetime
{
    /// <summary>
    /// Held so DisposeAsync can kill the simulator together with its child processes.
    /// </summary>
    private Process? _p;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var port = TestData.FreePort();
        // The script receives the port as its argument, so the simulator listens where Url points.
        _p = TestData.Start("python3", $"{Path.Combine(TestData.RepoRoot(), "stubs", "sefaz_nfce.py")} {port}");
        Url = $"http://127.0.0.1:{port}/nfce";
        using var http = new HttpClient();
        // Polls up to 100 times, 100 ms apart (about 10 s), until the simulator answers. Any HTTP
        // response counts as ready, even an error status, because GetAsync does not throw on
        // status codes, only on connection failures, which are the ones caught. If it never
        // answers, the loop ends quietly.
        for (var i = 0; i < 100; i++)
        {
            try { await http.GetAsync(Url); return; } catch (HttpRequestException) { await Task.Delay(100); }
        }
    }

    /// <summary>
    /// Kill(true) ends the whole process tree, so no simulator keeps the port after the class
    /// finishes.
    /// </summary>
    public Task DisposeAsync() { _p?.Kill(true); return Task.CompletedTask; }
}

/// <summary>Company fiscal data and NFC-e through their services as DI builds them, on a fresh database.</summary>
public class FiscalTests(SefazStub sefaz) : IClassFixture<SefazStub>
{
    /// <summary>
    /// Valid company data, reused with `with` to produce single-field failures here and in
    /// FiscalConfigTests.
    /// </summary>
    public static readonly FiscalCfg Company = new("Loja da Ana Ltda", "Loja da Ana", "11.222.333/0001-81", "291234567", "", "1", "",
        "77000-000", "Rua 1", "100", "", "Centro", "Palmas", "1721000", "to", "", "", "5102", "102", "0", "");

    /// <summary>
    /// Returns a shop ready to emit: company data validated and saved, and NFC-e enabled in
    /// homologacao with serie 3 against the stub. simFail is passed on to the stub so a test can
    /// force a rejection code.
    /// </summary>
    private Shop Ready(string simFail = "")
    {
        var shop = new Shop();
        var fiscal = shop.Get<Fiscal>();
        Assert.Null(fiscal.Validate(Company, out var ok));
        fiscal.Save(ok);
        Assert.Null(shop.Get<Nfce>().SetConfig(new NfceEnvReq(true, "homologacao", 3, sefaz.Url, simFail)));
        return shop;
    }

    [Fact]
    public void Company_data_validation_pending_list_and_defaults()
    {
        var shop = new Shop();
        var fiscal = shop.Get<Fiscal>();
        // Only the last CNPJ digit changes, so the failure comes from the check digit rather than
        // the format.
        Assert.Equal("CNPJ inválido.", fiscal.Validate(Company with { Cnpj = "11.222.333/0001-80" }, out _));
        Assert.Equal("UF inválida.", fiscal.Validate(Company with { Uf = "XX" }, out _));
        // Before any save, the company data is incomplete and there is no summary.
        Assert.Contains("CNPJ", fiscal.CompanyMissing());
        Assert.Null(fiscal.Summary());

        // A product created without fiscal fields counts once as pending and once as lacking a
        // CFOP.
        shop.Product("Sem fiscal", 10m);
        var pending = Shop.J(fiscal.Pending());
        Assert.Equal(1, pending.GetProperty("pending").GetInt32());
        Assert.Equal(1, pending.GetProperty("pendingCfop").GetInt32());
        Assert.Null(fiscal.Validate(Company, out var ok));
        fiscal.Save(ok);
        Assert.Empty(fiscal.CompanyMissing());
        // The CNPJ is stored with its punctuation stripped.
        Assert.Equal("11222333000181", fiscal.Get().Cnpj);
        // ApplyDefaults returns a count. A second call finds nothing left to fill, and afterwards
        // no product lacks a CFOP.
        Assert.Equal(3, fiscal.ApplyDefaults());
        Assert.Equal(0, fiscal.ApplyDefaults());
        Assert.Equal(0, Shop.J(fiscal.Pending()).GetProperty("pendingCfop").GetInt32());
    }

    [Fact]
    public void Nfce_settings_refuse_production_and_bad_values()
    {
        var nfce = new Shop().Get<Nfce>();
        var cfg = nfce.Config();
        // Fresh defaults: disabled, homologation, serie 1, the built-in simulator URL, and
        // production not offered.
        Assert.Equal((false, "homologacao", 1, Nfce.DefaultSimUrl, false), (cfg.Enabled, cfg.Env, cfg.Serie, cfg.SimUrl, cfg.ProductionAvailable));
        // Each bad value is rejected on its own: the production environment, serie 0, a non-HTTP
        // URL, and a simulated-failure code the service does not accept.
        Assert.NotNull(nfce.SetConfig(new NfceEnvReq(true, "producao", 1, "", "")));
        Assert.NotNull(nfce.SetConfig(new NfceEnvReq(true, "homologacao", 0, "", "")));
        Assert.NotNull(nfce.SetConfig(new NfceEnvReq(true, "homologacao", 1, "ftp://x", "")));
        Assert.NotNull(nfce.SetConfig(new NfceEnvReq(true, "homologacao", 1, "", "12")));
    }

    [Fact]
    public async Task Emit_authorises_with_a_valid_key_and_the_next_number()
    {
        var shop = Ready();
        var nfce = shop.Get<Nfce>();
        Assert.Equal("107", Shop.J(await nfce.Ping()).GetProperty("cStat").GetString());
        var p = shop.Product("Chinelo", 30m, stock: 10);
        // The first emission takes number 1 in serie 3, so the next one must be 2.
        var first = await nfce.Emit(shop.Sell(p, 1, 30m), "ana");
        Assert.True(first.Ok, first.Error);
        // 3 × 30 = 90, less the 5 discount, gives 85, paid as 50 cash and 35 pix; that is the
        // total the document must carry.
        var sale = shop.Sell(new SaleReq(null, 5m, null!, [new SaleItemReq(p, null, null, 3, 30m)], [new SalePayReq("dinheiro", 50m, null), new SalePayReq("pix", 35m, 1)])).Id;
        var res = await nfce.Emit(sale, "ana");
        Assert.True(res.Ok, res.Error);
        var doc = res.Doc!;
        Assert.Equal(("autorizada", 100, 2, 3, 85m), (doc.Status, doc.CStat!.Value, doc.Number, doc.Serie, doc.Total));
        // The 44-digit key holds a two-digit prefix, year and month, and the digits-only CNPJ.
        // Next comes a block containing serie 003 and number 000000002, then nine digits whose
        // last is the check digit verified next.
        Assert.Matches("^17[0-9]{2}[0-9]{2}11222333000181650030000000021[0-9]{9}$", doc.Chave);
        // CheckDigit is computed over the first 43 characters and compared, as a number, with the
        // last one.
        Assert.Equal(Nfce.CheckDigit(doc.Chave[..43]), doc.Chave[43] - '0');
        Assert.NotEmpty(doc.Protocol);
        Assert.Contains(doc.Chave, doc.Xml(shop.Db));
        Assert.Equal(doc.Id, nfce.Get(sale)!.Id);
        Assert.NotNull(nfce.Print(doc.Id));
        // A sale that already holds an authorised document cannot be emitted again.
        Assert.False((await nfce.Emit(sale, "ana")).Ok);
        Assert.Equal(2, nfce.List("autorizada", 10).Count);
    }

    [Fact]
    public async Task Emit_shares_the_discount_exactly_and_declares_package_lines_in_the_product_unit()
    {
        var shop = Ready();
        var nfce = shop.Get<Nfce>();
        // The prices sum to 74.89, so with the 1.00 discount the payment is 73.89. Rounding each
        // proportional share alone would give 0.07 + 0.27 + 0.67 + 0.00 = 1.01, so the shares must
        // be adjusted to total exactly 1.00.
        decimal[] prices = [4.99m, 19.90m, 49.90m, 0.10m];
        var items = prices.Select((price, n) => new SaleItemReq(shop.Product($"Item {n}", price, stock: 5), null, null, 1, price)).ToArray();
        var res = await nfce.Emit(shop.Sell(new SaleReq(null, 1m, null!, items, [new SalePayReq("dinheiro", 73.89m, null)])).Id, "ana");
        Assert.True(res.Ok, res.Error);
        var xml = System.Xml.Linq.XElement.Parse(res.Doc!.Xml(shop.Db)!);
        // Only vDesc elements directly under prod are item shares. They are parsed with the
        // invariant culture because the XML uses a dot separator.
        var shares = xml.Descendants().Where(e => e.Name.LocalName == "vDesc" && e.Parent!.Name.LocalName == "prod").Select(e => decimal.Parse(e.Value, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(1.00m, shares.Sum());

        // A product sold by the unit at 2.00, with a package of 12 units.
        var water = new ProductReq(null!, null!, "Água", null, "UN", null!, null!, null, 2m, null, false, null!, null!, null!, null!, null!, null!, null!,
            Packages: [new PackageReq(null, "Fardo c/ 12", 12, null, null)]);
        Assert.Null(shop.Get<Products>().Validate(water, null, out var ok));
        var id = shop.Get<Products>().Create(ok);
        // 30 units enter stock so the package sale below has enough.
        shop.Get<Stock>().Manual(new MovementReq(id, null, "entrada", 30, null), "teste", shop.Get<Products>());
        var pack = shop.Get<Products>().Get(id)!.Packages!.Single().Id;
        // Two packages at 18 each make 36 in total, taking 2 × 12 = 24 units and leaving 30 − 24 =
        // 6.
        res = await nfce.Emit(shop.Sell(new SaleReq(null, 0, null!, [new SaleItemReq(id, null, pack, 2, 18m)], [new SalePayReq("dinheiro", 36m, null)])).Id, "ana");
        Assert.True(res.Ok, res.Error);
        Assert.Equal(6, shop.Balance(id));
        var prod = System.Xml.Linq.XElement.Parse(res.Doc!.Xml(shop.Db)!).Descendants().Single(e => e.Name.LocalName == "prod");
        string F(string name) => prod.Elements().Single(e => e.Name.LocalName == name).Value;
        // The XML declares the line in units, not packages: 24 units at 36 / 24 = 1.50, for both
        // the commercial and the tax quantities.
        Assert.Equal(("24.0000", "1.50", "36.00", "24.0000", "1.50"), (F("qCom"), F("vUnCom"), F("vProd"), F("qTrib"), F("vUnTrib")));
    }

    [Fact]
    public async Task Emit_is_refused_while_company_data_is_incomplete_or_the_sale_is_cancelled()
    {
        var shop = new Shop();
        var nfce = shop.Get<Nfce>();
        // The config is valid but the company data was never saved, so emission is refused and no
        // document is stored.
        Assert.Null(nfce.SetConfig(new NfceEnvReq(true, "homologacao", 1, sefaz.Url, "")));
        var p = shop.Product("Meia", 10m, stock: 5);
        var sale = shop.Sell(p, 1, 10m);
        var res = await nfce.Emit(sale, "ana");
        Assert.False(res.Ok);
        Assert.StartsWith("Complete os dados fiscais", res.Error);
        Assert.Null(nfce.Get(sale));

        var fiscal = shop.Get<Fiscal>();
        fiscal.Validate(Company, out var ok);
        fiscal.Save(ok);
        // With the company data now complete, the only reason left to refuse is the cancelled
        // sale.
        shop.Get<Sales>().Cancel(shop.Get<Sales>().Get(sale)!, "ana");
        Assert.False((await nfce.Emit(sale, "ana")).Ok);
    }

    [Fact]
    public async Task Forced_rejection_is_stored_and_frees_its_number()
    {
        // The stub is told to answer with rejection 539.
        var shop = Ready(simFail: "539");
        var nfce = shop.Get<Nfce>();
        var p = shop.Product("Luva", 15m, stock: 5);
        var sale = shop.Sell(p, 1, 15m);
        var rejected = await nfce.Emit(sale, "ana");
        Assert.False(rejected.Ok);
        // The rejection is kept as a rejeitada document with the stub's code, and it used number
        // 1.
        Assert.Equal(("rejeitada", 539, 1), (rejected.Doc!.Status, rejected.Doc.CStat!.Value, rejected.Doc.Number));
        Assert.StartsWith("Rejeição 539", rejected.Error);

        // Clearing simFail lets the same sale be emitted again. It takes number 1 again, while the
        // rejected document stays listed.
        Assert.Null(nfce.SetConfig(new NfceEnvReq(true, "homologacao", 3, sefaz.Url, "")));
        var ok = await nfce.Emit(sale, "ana");
        Assert.True(ok.Ok, ok.Error);
        Assert.Equal(1, ok.Doc!.Number);
        Assert.Single(nfce.List("rejeitada", null));
    }

    [Fact]
    public async Task Cancel_then_the_sale_can_be_cancelled_and_the_summary_counts_it()
    {
        var shop = Ready();
        var nfce = shop.Get<Nfce>();
        var sales = shop.Get<Sales>();
        var p = shop.Product("Cinto", 40m, stock: 5);
        var sale = shop.Sell(p, 1, 40m);
        var doc = (await nfce.Emit(sale, "ana")).Doc!;
        // The sale cannot be cancelled while its NFC-e is authorised. Summary returns an anonymous
        // object, read through dynamic, that counts the document and its 40.
        Assert.StartsWith("Esta venda tem o cupom fiscal", sales.Cancel(sales.Get(sale)!, "ana"));
        Assert.Equal((1, 40m), ((int)((dynamic)shop.Get<Fiscal>().Summary()!).authorized, (decimal)((dynamic)shop.Get<Fiscal>().Summary()!).total));

        // A justification this short is refused; the longer one below is accepted.
        Assert.False((await nfce.Cancel(doc.Id, "curto")).Ok);
        var res = await nfce.Cancel(doc.Id, "Cliente desistiu da compra");
        Assert.True(res.Ok, res.Error);
        Assert.Equal("cancelada", res.Doc!.Status);
        Assert.NotEmpty(res.Doc.CancelProtocol);
        // A second cancellation of the same document is refused.
        Assert.False((await nfce.Cancel(doc.Id, "Cliente desistiu da compra")).Ok);
        // Once the NFC-e is cancelled, the sale cancel goes through, and the summary moves the
        // document from authorized to cancelled.
        Assert.Null(sales.Cancel(sales.Get(sale)!, "ana"));
        var summary = Shop.J(shop.Get<Fiscal>().Summary()!);
        Assert.Equal((0, 1), (summary.GetProperty("authorized").GetInt32(), summary.GetProperty("cancelled").GetInt32()));
    }
}

/// <summary>The company fiscal data sits outside the licence gate (/api/fiscal/config): over HTTP.</summary>
[Collection("app")]
public class FiscalConfigTests(AppFixture app)
{
    [Fact]
    public async Task Fiscal_config_is_saved_read_back_and_validated()
    {
        var c = await app.Login();
        // An all-ones CNPJ is rejected with 400, with the message in an error field.
        var bad = await c.PostAsJsonAsync("/api/fiscal/config", FiscalTests.Company with { Cnpj = "11111111111111" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("CNPJ inválido.", (await bad.Body()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/fiscal/config", FiscalTests.Company)).StatusCode);
        var cfg = await (await c.GetAsync("/api/fiscal/config")).Body();
        // The data is read back normalised: CNPJ and ZIP as digits only, and the UF sent as
        // lowercase comes back uppercase.
        Assert.Equal(("11222333000181", "TO", "77000000"), (cfg.GetProperty("cnpj").GetString(), cfg.GetProperty("uf").GetString(), cfg.GetProperty("zip").GetString()));
        // The config itself is reachable, but the pending list and emission answer 402 behind the
        // licence gate.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await c.GetAsync("/api/fiscal/pending")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await c.PostAsync("/api/sales/1/nfce", null)).StatusCode);
        // A user with the operador role is refused the config endpoint with 403.
        app.AddUser("fiscalx", "operador");
        Assert.Equal(HttpStatusCode.Forbidden, (await (await app.Login("fiscalx", "senha123")).GetAsync("/api/fiscal/config")).StatusCode);
    }
}
