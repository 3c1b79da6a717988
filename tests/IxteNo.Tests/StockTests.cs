using System.Net;
using System.Text;
using IxteNo.Services;

namespace IxteNo.Tests;

/// <summary>Stock jobs through their services as DI builds them, on a fresh database.</summary>
public class StockTests
{
    /// <summary>
    /// The name padded with spaces, the formatted phone and zip and the lowercase state check that
    /// Validate normalises its output, as the next assertion shows.
    /// </summary>
    private static PersonReq Person(string kind, string doc, params string[] roles) =>
        new(kind, " Maria ", null!, doc, roles, "(63) 9999-0000", null!, null!, "77.000-000", null!, null!, null!, null!, null!, "to", null!);

    [Fact]
    public void Person_validation_document_and_duplicates()
    {
        var shop = new Shop();
        var people = shop.Get<People>();
        Assert.Null(people.Validate(Person("F", "529.982.247-25", "cliente"), null, out var ok));
        Assert.Equal(("Maria", "52998224725", "6399990000", "77000000", "TO"), (ok.Name, ok.Document, ok.Phone, ok.Zip, ok.State));
        var id = people.Create(ok);
        Assert.Equal("CPF inválido.", people.Validate(Person("F", "529.982.247-24", "cliente"), null, out _));
        // A valid CPF still fails when the kind is J, because the document is checked as a CNPJ.
        Assert.Equal("CNPJ inválido.", people.Validate(Person("J", "529.982.247-25", "cliente"), null, out _));
        // The same CPF is refused for a new person but accepted when the id given is the person
        // who already holds it.
        Assert.Contains("já está no cadastro", people.Validate(Person("F", "52998224725", "cliente"), null, out _));
        Assert.Null(people.Validate(Person("F", "52998224725", "cliente", "fornecedor"), id, out _));
        // A repeated role, an unknown role and an unknown kind must each be refused.
        Assert.NotNull(people.Validate(Person("F", "", "cliente", "cliente"), null, out _));
        Assert.NotNull(people.Validate(Person("F", "", "patrão"), null, out _));
        Assert.NotNull(people.Validate(Person("X", "", "cliente"), null, out _));
        Assert.Null(people.Validate(Person("J", "11.222.333/0001-81", "fornecedor"), null, out _));
    }

    [Fact]
    public void Variants_and_packages_are_found_by_lookup()
    {
        var shop = new Shop();
        var products = shop.Get<Products>();
        var shirt = new ProductReq(null!, "CAM-1", "Camiseta", null, "UN", null!, null!, 10m, 40m, null, true, null!, null!, null!, null!, null!, null!, null!,
            [new VariantReq(null, "Azul", "P", "7890000000017", null), new VariantReq(null, "Azul", "M", "7890000000024", 45m)]);
        Assert.Null(products.Validate(shirt, null, out var ok));
        var sid = products.Create(ok);
        var pen = new ProductReq(null!, null!, "Caneta", null, "UN", null!, "7890000000031", 1m, 3m, null, false, null!, null!, null!, null!, null!, null!, null!,
            Packages: [new PackageReq(null, "Caixa c/ 12", 12, "7890000000048", 30m)]);
        Assert.Null(products.Validate(pen, null, out var ok2));
        var pid = products.Create(ok2);

        var m = products.Get(sid)!.Variants.Single(v => v.Size == "M");
        // Lookup returns (product, variant, package), with 0 where the code matched no variant or
        // package. Surrounding spaces in the code are ignored.
        Assert.Equal((sid, m.Id, 0L), products.Lookup("7890000000024"));
        Assert.Equal((pid, 0L, 0L), products.Lookup(" 7890000000031 "));
        Assert.Equal((pid, 0L, products.Get(pid)!.Packages!.Single().Id), products.Lookup("7890000000048"));
        Assert.Null(products.Lookup("0000"));
        // A barcode already held by another product's variant is refused.
        Assert.Contains("já pertence", products.Validate(pen with { Barcode = "7890000000017" }, null, out _));
    }

    [Fact]
    public void Edit_renaming_a_variant_or_package_keeps_the_new_one_with_its_old_name()
    {
        var products = new Shop().Get<Products>();
        var shirt = new ProductReq(null!, null!, "Camiseta", null, "UN", null!, null!, null, 40m, null, true, null!, null!, null!, null!, null!, null!, null!,
            [new VariantReq(null, "Azul", "P", null, null)]);
        Assert.Null(products.Validate(shirt, null, out var ok));
        var sid = products.Create(ok);
        var blue = products.Get(sid)!.Variants.Single().Id;
        // The old variant's id now carries Verde, and a new entry brings back Azul, so both
        // colours stay active.
        Assert.Null(products.Validate(shirt with { Variants = [new VariantReq(null, "Azul", "P", null, null), new VariantReq(blue, "Verde", "P", null, null)] }, sid, out ok));
        products.Update(sid, ok);
        Assert.Equal(["Azul", "Verde"], products.Get(sid)!.Variants.Where(v => v.Active).Select(v => v.Color).Order());

        var pen = new ProductReq(null!, null!, "Caneta", null, "UN", null!, null!, null, 3m, null, false, null!, null!, null!, null!, null!, null!, null!,
            Packages: [new PackageReq(null, "Caixa c/ 12", 12, null, null)]);
        Assert.Null(products.Validate(pen, null, out ok));
        var pid = products.Create(ok);
        var box = products.Get(pid)!.Packages!.Single().Id;
        Assert.Null(products.Validate(pen with { Packages = [new PackageReq(box, "Fardo c/ 24", 24, null, null), new PackageReq(null, "Caixa c/ 12", 12, null, null)] }, pid, out ok));
        products.Update(pid, ok);
        Assert.Equal(2, products.Get(pid)!.Packages!.Count(k => k.Active));
    }

    [Fact]
    public void Variants_dropped_without_grade_do_not_count_as_repeated_barcodes()
    {
        var products = new Shop().Get<Products>();
        // The variant has an empty size and is dropped, so its barcode equal to the product's own
        // is not reported as repeated.
        var req = new ProductReq(null!, null!, "Bola", null, "UN", null!, "7890000000055", null, 20m, null, false, null!, null!, null!, null!, null!, null!, null!,
            [new VariantReq(null, "Azul", "", "7890000000055", null)]);
        Assert.Null(products.Validate(req, null, out var ok));
        Assert.Empty(ok.Variants!);
    }

    [Fact]
    public void Next_barcodes_are_unique_valid_ean13_and_skip_codes_in_use()
    {
        var shop = new Shop();
        shop.Product("Ocupado", 1m, barcode: "2000000000015");
        var codes = shop.Get<Products>().NextBarcodes(3);
        // 2000000000015 is in use, so issuing starts at the next code. The check runs weights 1,3
        // alternating from the left. For 2000000000022 that is 2·1 + 2·3 + 2·1 = 10.
        Assert.Equal(["2000000000022", "2000000000039", "2000000000046"], codes);
        foreach (var c in codes)
            Assert.Equal(0, c.Select((ch, i) => (ch - '0') * (i % 2 == 0 ? 1 : 3)).Sum() % 10);
        // A count of 0 still yields one code, and the three handed out above are not issued again.
        Assert.Equal("2000000000053", shop.Get<Products>().NextBarcodes(0).Single());
    }

    [Fact]
    public void Manual_movements_change_the_balance_and_never_go_negative()
    {
        var shop = new Shop();
        var id = shop.Product("Arroz", 25m, stock: 10);
        var stock = shop.Get<Stock>();
        var products = shop.Get<Products>();
        // An exit of 15 against a balance of 10 is refused and changes nothing.
        Assert.Equal("Saldo insuficiente: há 10 em estoque.", stock.Manual(new MovementReq(id, null, "saida", 15, null), "ana", products));
        Assert.Null(stock.Manual(new MovementReq(id, null, "saida", 3, "quebra"), "ana", products));
        Assert.Equal(7, shop.Balance(id));
        // An adjustment sets the balance to 4; it does not add to it. Repeating it at the same
        // value is refused.
        Assert.Null(stock.Manual(new MovementReq(id, null, "ajuste", 4, null), "ana", products));
        Assert.Equal(4, shop.Balance(id));
        Assert.NotNull(stock.Manual(new MovementReq(id, null, "ajuste", 4, null), "ana", products));
        // The total of 3 is the two accepted movements plus one from the opening stock.
        Assert.Equal(3, stock.Search("arroz", null, 1, 30).Total);
    }

    [Fact]
    public void Count_then_finish_adjusts_stock_and_cancel_leaves_it()
    {
        var shop = new Shop();
        var inv = shop.Get<Inventory>();
        long a = shop.Product("Feijão", 9m, stock: 10), b = shop.Product("Milho", 5m, stock: 6);

        Assert.Null(inv.Create(new InventoryReq("Teste", null), "ana", out var first));
        Assert.Null(inv.Count(inv.Get(first)!, new InvCountReq(a, null, 4, "set"), out _));
        Assert.Null(inv.Cancel(inv.Get(first)!));
        Assert.Equal((10m, 6m), (shop.Balance(a), shop.Balance(b)));
        // A cancelled inventory takes no further counts.
        Assert.NotNull(inv.Count(inv.Get(first)!, new InvCountReq(a, null, 4, "set"), out _));

        Assert.Null(inv.Create(new InventoryReq(null, null), "ana", out var id));
        Assert.Null(inv.Count(inv.Get(id)!, new InvCountReq(a, null, 7, "set"), out _));
        // With true, products left uncounted are zeroed: b goes from 6 to 0 while a takes its
        // count of 7.
        Assert.Null(inv.Finish(inv.Get(id)!, true, "ana"));
        Assert.Equal((7m, 0m), (shop.Balance(a), shop.Balance(b)));
        Assert.NotEqual("aberto", inv.Get(id)!.Status);
    }

    [Fact]
    public void Import_template_parse_plan_run_creates_the_products()
    {
        var shop = new Shop();
        var import = shop.Get<ProductImport>();
        var (err, token, headers, _) = import.Parse(Encoding.UTF8.GetBytes(ProductImport.Template()), "modelo.csv");
        Assert.Null(err);
        var cols = ProductImport.Guess(headers);
        Assert.Equal(0, cols["name"]);
        var (perr, plan) = import.Plan(new ImportReq(token, cols));
        Assert.Null(perr);
        // The template holds 2 products, both new, with 3 variants between them. The Camiseta
        // stock of 13 is the sum over its variants.
        Assert.Equal((2, 2, 3), (plan.Total, plan.New, plan.Variants));
        var (rerr, _) = import.Run(new ImportReq(token, cols), "ana");
        Assert.Null(rerr);
        var (rows, total) = shop.Get<Products>().Search("Camiseta", null, null, 1, 25);
        Assert.Equal(1, total);
        Assert.Equal(13, rows.Single().Stock);
        Assert.Equal(100, shop.Balance(shop.Get<Products>().Lookup("7891000100103")!.Value.product));
    }

    [Fact]
    public void Import_messages_cite_the_spreadsheet_line()
    {
        var import = new Shop().Get<ProductImport>();
        var csv = "Nome;Preço de venda\r\n;\r\n;\r\n;10,00\r\nLápis;2,00\r\n";
        // The same sheet as xlsx: Excel leaves the empty rows 2 and 3 out.
        static string Row(int r, string name, string price) =>
            $"<row r=\"{r}\">{(name == "" ? "" : $"<c r=\"A{r}\" t=\"inlineStr\"><is><t>{name}</t></is></c>")}<c r=\"B{r}\" t=\"inlineStr\"><is><t>{price}</t></is></c></row>";
        var xlsx = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(xlsx, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
            w.Write("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
                Row(1, "Nome", "Preço de venda") + Row(4, "", "10,00") + Row(5, "Lápis", "2,00") + "</sheetData></worksheet>");
        foreach (var (data, name) in new[] { (Encoding.UTF8.GetBytes(csv), "p.csv"), (xlsx.ToArray(), "p.xlsx") })
        {
            var (err, token, headers, _) = import.Parse(data, name);
            Assert.Null(err);
            var (_, plan) = import.Plan(new ImportReq(token, ProductImport.Guess(headers)));
            var bad = plan.Items.Single(i => i.Status == "erro");
            Assert.Equal(4, bad.FirstRow);
            Assert.StartsWith("Linha 4:", bad.Message);
            Assert.Equal(5, plan.Items.Single(i => i.Status == "novo").FirstRow);
        }
    }

    [Fact]
    public void Area_gate_names_the_real_paths()
    {
        // ApiSector gives the area that owns a path, and ApiAlt gives other areas that may also
        // use it. /api/commissions has none, while its sellers sub-path also admits vendas.
        Assert.Equal("estoque", Program.ApiSector("/api/groups"));
        Assert.Equal("estoque", Program.ApiSector("/api/inventory/3/count"));
        Assert.Equal("estoque", Program.ApiSector("/api/lookup"));
        Assert.Contains("vendas", Program.ApiAlt("/api/lookup"));
        Assert.Contains("vendas", Program.ApiAlt("/api/groups"));
        Assert.Equal("compras", Program.ApiSector("/api/reports/suggestions"));
        Assert.Equal("vendas", Program.ApiSector("/api/returns/5"));
        Assert.Equal("financeiro", Program.ApiSector("/api/commissions/sellers"));
        Assert.Contains("vendas", Program.ApiAlt("/api/commissions/sellers"));
        Assert.Empty(Program.ApiAlt("/api/commissions"));
        Assert.Equal("financeiro", Program.ApiSector("/api/machines/2"));
        Assert.Contains("vendas", Program.ApiAlt("/api/machines"));
    }
}

[Collection("app")]
public class StockRouteTests(AppFixture app)
{
    [Fact]
    public async Task New_stock_routes_are_mapped_behind_the_licence_gate()
    {
        var c = await app.Login();
        // Each route answers 402 for a logged-in but unregistered install.
        foreach (var path in new[] { "/api/products", "/api/products/1", "/api/products/import/template", "/api/groups", "/api/lookup?code=1", "/api/inventory", "/api/cep/77000000" })
            Assert.Equal(HttpStatusCode.PaymentRequired, (await c.GetAsync(path)).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await c.PostAsync("/api/barcodes/next", new StringContent("{\"count\":1}", Encoding.UTF8, "application/json"))).StatusCode);
    }
}
