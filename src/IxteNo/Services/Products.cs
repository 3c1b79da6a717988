/*
 * Manages products in SQLite together with their variants (colour and size), retail packages and
 * barcodes. Search and Get both read through the shared Cols projection and Map. Cols uses
 * subqueries to add the active variant count, the highest price, the stock summed from movements
 * and the largest active package. Get then loads the variant, last-purchase and package details.
 * Validate normalizes a request and checks codes, tax fields, variants, packages and barcode
 * uniqueness across all three tables. Create and Update write the product and then call
 * SyncVariants and SyncPackages, which match rows to existing ones, clear and reassign barcodes,
 * and deactivate rows rather than deleting them. NextBarcodes issues internal EAN-13 codes from a
 * counter kept in settings.
 */
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

/// <summary>Cadastro de produtos. Os dados agregados do produto (variações, última compra, embalagens)
/// ficam no registro.</summary>
public class Products
{
    private Database db;
    /// <summary>
    /// Units that Validate accepts. Any other value falls back to "UN".
    /// </summary>
    public static readonly string[] Units = { "UN", "PAR", "CX", "KG", "M", "L", "PC", "JG" };

    /// <summary>
    /// The positions in this projection must match Map. Index 20 is the count of active variants,
    /// and 21 is the highest active variant price, where a variant without its own price uses the
    /// product price. Index 23 is the sum of all stock movements, which is 0 when there are none.
    /// Index 24 is "name|factor" of the active package with the largest factor.
    /// </summary>
    private const string Cols = "p.id,p.code,p.name,p.group_id,g.name,p.unit,p.brand,p.barcode,p.cost_price,p.sale_price,p.min_stock,p.has_variants,p.notes,p.ncm,p.cest,p.origin,p.cfop,p.cst,p.tax_unit,p.active,"
        + "(SELECT COUNT(*) FROM product_variants v WHERE v.product_id=p.id AND v.active=1),"
        + "(SELECT MAX(COALESCE(v.sale_price,p.sale_price)) FROM product_variants v WHERE v.product_id=p.id AND v.active=1)," +
        "p.reference,(SELECT COALESCE(SUM(m.qty),0) FROM stock_movements m WHERE m.product_id=p.id),(SELECT k.name || '|' || k.factor FROM product_packages k WHERE k.product_id=p.id AND k.active=1 ORDER BY k.factor DESC LIMIT 1)";
    private const string From = "FROM products p LEFT JOIN product_groups g ON g.id=p.group_id";

    public Products(Database db) => this.db = db;

    private static string? S(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// Numeric columns are read as double and converted to decimal, and NULL becomes null.
    /// </summary>
    private static decimal? D(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToDecimal(r.GetDouble(i));

    /// <summary>
    /// Sets Variants to an empty array and LastPurchase and Packages to null. Only Get fills them
    /// in.
    /// </summary>
    private static ProductRow Map(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetInt64(3),
        S(r, 4), r.GetString(5), S(r, 6), S(r, 7), D(r, 8), Convert.ToDecimal(r.GetDouble(9)),
        D(r, 10), r.GetInt32(11) == 1, S(r, 12),
        S(r, 13), S(r, 14), S(r, 15), S(r, 16), S(r, 17), S(r, 18),
        r.GetInt32(19) == 1,
        r.GetInt32(20), D(r, 21), S(r, 22), Convert.ToDecimal(r.GetDouble(23)), S(r, 24),
        Array.Empty<VariantRow>(), null, null);

    public List<(long Id, string Name)> Groups() =>
        db.Query("SELECT id,name FROM product_groups ORDER BY name COLLATE NOCASE", r => (r.GetInt64(0), r.GetString(1)));

    /// <summary>
    /// Returns the id of an existing group with the same trimmed name and no error, so adding a
    /// name twice does not create a second row.
    /// </summary>
    public (long? Id, string? Error) AddGroup(string? name)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name)) return (null, "Informe o nome do grupo.");
        var dup = db.Query("SELECT id FROM product_groups WHERE name=$n", r => r.GetInt64(0), ("$n", name)).FirstOrDefault();
        // FirstOrDefault on long gives 0 when there is no match, so 0 here means "not found".
        if (dup != 0) return (dup, null);
        db.Execute("INSERT INTO product_groups(name) VALUES($n)", ("$n", name));
        return (db.Query("SELECT last_insert_rowid()", r => r.GetInt64(0)).First(), null);
    }

    /// <summary>Resolve um código de barras como o do leitor do PDV: devolve o produto, a
    /// variação (grade) ou a embalagem do varejista a que ele pertence.</summary>
    public (long product, long variant, long package)? Lookup(string code)
    {
        // Checks three sources in a fixed order and returns the first match: the product barcode,
        // then a variant barcode, then a package barcode. An item that is inactive, or whose
        // product is inactive, is skipped. A 0 in the variant or package position means that level
        // was not matched.
        code = code.Trim();
        if (code.Length == 0) return null;
        var p = db.Query("SELECT id FROM products WHERE barcode=$c AND active=1", r => r.GetInt64(0), ("$c", code)).FirstOrDefault();
        if (p != 0) return (p, 0, 0);
        var v = db.Query("SELECT v.product_id, v.id FROM product_variants v JOIN products p ON p.id=v.product_id WHERE v.barcode=$c AND v.active=1 AND p.active=1",
            r => (r.GetInt64(0), r.GetInt64(1)), ("$c", code)).FirstOrDefault();
        if (v.Item1 != 0) return (v.Item1, v.Item2, 0);
        var k = db.Query("SELECT k.product_id, k.id FROM product_packages k JOIN products p ON p.id=k.product_id WHERE k.barcode=$c AND k.active=1 AND p.active=1",
            r => (r.GetInt64(0), r.GetInt64(1)), ("$c", code)).FirstOrDefault();
        return k.Item1 != 0 ? (k.Item1, 0, k.Item2) : null;
    }

    public (List<ProductRow> Items, int Total) Search(string? q, long? group, string? status, int page, int size)
    {
        var where = new List<string>();
        var args = new List<(string, object?)>();
        // Pesquisa-se pela DESCRIÇÃO e pela REFERÊNCIA; o código, o código de barras, a
        // marca e o código de barras de cada variação respondem igualmente.
        if (!string.IsNullOrWhiteSpace(q))
        {
            where.Add("(p.name LIKE $q COLLATE NOCASE OR p.reference LIKE $q COLLATE NOCASE "
                + "OR p.code LIKE $q COLLATE NOCASE OR p.barcode LIKE $q "
                + "OR p.brand LIKE $q COLLATE NOCASE "
                + "OR EXISTS (SELECT 1 FROM product_variants v WHERE v.product_id=p.id AND v.barcode LIKE $q))");
            args.Add(("$q", $"%{q.Trim()}%"));
        }
        // The group filter applies only to ids above 0. A null, zero or negative group means all
        // groups.
        if (group is > 0) { where.Add("p.group_id=$g"); args.Add(("$g", group)); }
        if (status == "ativo") where.Add("p.active=1");
        else if (status == "inativo") where.Add("p.active=0");

        var whereSql = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
        // The count uses the same join and WHERE clause as the item query, so the total and the
        // page use the same filter.
        var total = db.Query($"SELECT COUNT(*) FROM products p LEFT JOIN product_groups g ON g.id=p.group_id {whereSql}", r => r.GetInt32(0), args.ToArray()).First();
        // A page below 1 is treated as 1. With page 2 and size 50 the offset is 50.
        var qargs = args.Concat([("$lim", size), ("$off", (Math.Max(page, 1) - 1) * size)]).ToArray();
        var items = db.Query($"SELECT {Cols} {From} {whereSql} ORDER BY p.name COLLATE NOCASE LIMIT $lim OFFSET $off", Map, qargs);
        return (items, total);
    }

    public ProductRow? Get(long id)
    {
        // This repeats Cols and must stay in the same order as Map.
        var cols = "p.id,p.code,p.name,p.group_id,g.name,p.unit,p.brand,p.barcode,p.cost_price,p.sale_price,p.min_stock,p.has_variants,p.notes,p.ncm,p.cest,p.origin,p.cfop,p.cst,p.tax_unit,p.active,(SELECT COUNT(*) FROM product_variants v WHERE v.product_id=p.id AND v.active=1),(SELECT MAX(COALESCE(v.sale_price,p.sale_price)) FROM product_variants v WHERE v.product_id=p.id AND v.active=1),p.reference,(SELECT COALESCE(SUM(m.qty),0) FROM stock_movements m WHERE m.product_id=p.id),(SELECT k.name || '|' || k.factor FROM product_packages k WHERE k.product_id=p.id AND k.active=1 ORDER BY k.factor DESC LIMIT 1)";
        var p = db.Query($"SELECT {cols} FROM products p LEFT JOIN product_groups g ON g.id=p.group_id WHERE p.id=$i", Map, ("$i", id)).FirstOrDefault();
        if (p is null) return null;
        // Loads every variant, including inactive ones. Sizes are sorted by length first, so "9",
        // "10" and "12" come out in numeric order instead of the text order "10", "12", "9". Each
        // variant's stock sums only its own movements.
        var variants = db.Query("SELECT v.id,v.color,v.size,v.barcode,v.sale_price,v.active,(SELECT COALESCE(SUM(m.qty),0) FROM stock_movements m WHERE m.product_id=v.product_id AND m.variant_id=v.id) FROM product_variants v WHERE v.product_id=$i ORDER BY v.color COLLATE NOCASE, LENGTH(v.size), v.size",
            r => new VariantRow(r.GetInt64(0), r.GetString(1), r.GetString(2), S(r, 3), D(r, 4), r.GetInt32(5) == 1,
                Convert.ToDecimal(r.GetDouble(6))), ("$i", id)).ToArray();
        // The latest purchase movement that has a unit cost, taken by highest id. The result is
        // null when there is none.
        var last = db.Query("SELECT unit_cost, at, ref_id FROM stock_movements WHERE product_id=$i AND ref_type='compra' AND unit_cost IS NOT NULL ORDER BY id DESC LIMIT 1",
            r => new LastPurchase(Convert.ToDecimal(r.GetDouble(0)), r.GetString(1), r.GetInt64(2)), ("$i", id)).FirstOrDefault();
        // Loads all packages, including inactive ones, in the order they were created.
        var pkgs = db.Query("SELECT id,name,factor,barcode,sale_price,active FROM product_packages WHERE product_id=$i ORDER BY id",
            r => new PackageRow(r.GetInt64(0), r.GetString(1), Convert.ToDecimal(r.GetDouble(2)), S(r, 3),
                D(r, 4), r.GetInt32(5) == 1), ("$i", id)).ToArray();
        return p with { Variants = variants, LastPurchase = last, Packages = pkgs };
    }

    /// <summary>
    /// Blank text becomes null, and any other text is trimmed.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Keeps only the digits, then treats an empty result as null.
    /// </summary>
    private static string? Digits(string? s) => Clean(Docs.Digits(s));

    /// <summary>Valida e normaliza; devolve a mensagem de erro (ou null) e o "limpo" por referência.</summary>
    public string? Validate(ProductReq r, long? id, out ProductReq c)
    {
        // A variant price of zero or below becomes null, which means the variant uses the product
        // price, as the COALESCE in Cols shows.
        var variants = (r.Variants ?? [])
            .Select(v => v with { Color = (v.Color ?? "").Trim(), Size = (v.Size ?? "").Trim(), Barcode = Clean(v.Barcode), SalePrice = v.SalePrice is > 0 ? Math.Round(v.SalePrice.Value, 2) : null })
            .ToArray();
        // The normalized copy is built before any check, so c is filled even when an error is
        // returned. Cost is rounded to 4 places and sale prices to 2. A product with variants gets
        // no packages, and a product without variants gets no variants. The sync steps then
        // deactivate the set that was emptied.
        c = r with
        {
            Code = Clean(r.Code),
            Reference = Clean(r.Reference),
            Name = r.Name?.Trim(),
            Unit = Units.Contains(r.Unit?.ToUpperInvariant())
                ? r.Unit!.ToUpperInvariant() : "UN",
            Brand = Clean(r.Brand),
            Barcode = Clean(r.Barcode),
            CostPrice = r.CostPrice is > 0 ? Math.Round(r.CostPrice.Value, 4) : null,
            SalePrice = Math.Round(r.SalePrice, 2),
            MinStock = r.MinStock is > 0 ? r.MinStock : null,
            Notes = Clean(r.Notes),
            Ncm = Digits(r.Ncm),
            Cest = Digits(r.Cest),
            Origin = Clean(r.Origin),
            Cfop = Digits(r.Cfop),
            Cst = Clean(r.Cst),
            TaxUnit = Clean(r.TaxUnit)?.ToUpperInvariant(),
            Variants = r.HasVariants ? variants : [],
            // Sem grade, as embalagens têm nome, barras e preço próprios; com grade, não há embalagens.
            Packages = r.HasVariants ? [] : (r.Packages ?? [])
                .Select(k => k with { Name = (k.Name ?? "").Trim(), Barcode = Clean(k.Barcode), SalePrice = k.SalePrice is > 0 ? Math.Round(k.SalePrice.Value, 2) : null })
                .ToArray()
        };

        // The checks run in order and return the first failing message.
        if (string.IsNullOrWhiteSpace(c.Name)) return "Informe o nome do produto.";
        if (c.SalePrice < 0) return "O preço de venda não pode ser negativo.";
        if (c.Code is { } code)
        {
            // The code check ignores case, so "abc" conflicts with "ABC". When id is set, the
            // product's own code is not a conflict.
            var dup = db.Query("SELECT id FROM products WHERE code=$c COLLATE NOCASE", r => r.GetInt64(0), ("$c", code)).FirstOrDefault();
            if (dup != 0 && dup != id) return $"O código \"{code}\" já está em uso.";
        }

        // Tax codes keep only their digits and are optional. When present they must have exactly 8
        // (NCM), 7 (CEST) or 4 (CFOP) digits.
        if (c.Ncm is { Length: not 8 }) return "NCM deve ter 8 dígitos.";
        if (c.Cest is { Length: not 7 }) return "CEST deve ter 7 dígitos.";
        if (c.Cfop is { Length: not 4 }) return "CFOP deve ter 4 dígitos.";
        // Origin must be one character, "0" to "8". For example, "9" and "10" are both rejected.
        if (c.Origin is { } o && !(o.Length == 1 && o[0] is >= '0' and <= '8')) return "Origem deve ser um número de 0 a 8.";

        if (c.HasVariants)
        {
            // A product with variants needs at least one active variant. Inactive variants still
            // pass through the other checks.
            if (variants.Length == 0 || variants.All(v => !v.Active))
                return "Este produto tem grade: gere ao menos uma variação (tamanho e/ou cor).";
            if (variants.Any(v => v.Color.Length == 0 && v.Size.Length == 0))
                return "Toda variação precisa de tamanho ou cor.";
            // Variants count as duplicates when colour and size both match, ignoring case. For
            // example, "Azul/M" and "azul/m" are duplicates.
            var repetida = variants.GroupBy(v => (v.Color.ToLowerInvariant(), v.Size.ToLowerInvariant())).FirstOrDefault(g => g.Count() > 1);
            if (repetida is not null) return $"Variação repetida: {string.Join(" ", new[] { repetida.First().Color, repetida.First().Size }.Where(x => x.Length > 0))}.";
        }

        // Only active packages are checked for name, factor and duplicate names.
        var packages = (c.Packages ?? []).Where(k => k.Active).ToArray();
        foreach (var k in packages)
        {
            if (k.Name.Length == 0) return "Toda embalagem precisa de um nome (ex.: Caixa c/ 12).";
            // The factor is how many base units the package holds, and it must be above 1.
            if (k.Factor <= 1) return $"\"{k.Name}\": informe quantas unidades tem a embalagem (mais de 1).";
            bool fracionario = k.Factor != Math.Floor(k.Factor);
            // Count units reject a fractional factor. For example, 2.5 is rejected for UN but
            // allowed for KG.
            if (fracionario && (c.Unit is "UN" or "PAR" or "PC" or "JG" or "CX"))
                return $"\"{k.Name}\": a quantidade de unidades deve ser um número inteiro.";
        }
        var dupKit = packages.GroupBy(k => k.Name.ToLowerInvariant()).FirstOrDefault(g => g.Count() > 1);
        if (dupKit is not null) return $"Embalagem repetida: {dupKit.First().Name}.";

        // Collects every barcode this product would hold, each with a label that names its owner
        // for the error message.
        var allBarcodes = new List<(string Bar, string Dono)>();
        // O código de barras do produto só é do produto quando ele NÃO tem grade: com
        // grade, a barra é de cada variação.
        if (!c.HasVariants && c.Barcode is { } barra) allBarcodes.Add((barra, c.Name));
        // Package barcodes are collected even from inactive packages, because those rows still
        // keep their barcode.
        foreach (var k in (c.Packages ?? []).Where(k => k.Barcode is not null)) allBarcodes.Add((k.Barcode!, $"{c.Name} {k.Name}"));
        foreach (var v in c.Variants!.Where(v => v.Barcode is not null)) allBarcodes.Add((v.Barcode!, $"{c.Name} {v.Color} {v.Size}".Trim()));
        // First checks that the product does not use the same barcode twice within itself.
        var dupBar = allBarcodes.GroupBy(x => x.Bar).FirstOrDefault(g => g.Count() > 1);
        if (dupBar is not null) return $"O código de barras {dupBar.Key} está repetido neste cadastro.";

        // Then checks each barcode against products, variants and packages already stored. A match
        // is a conflict only when it belongs to a different product id.
        foreach (var (bar, dono) in allBarcodes)
        {
            var outro = db.Query("SELECT p.id, p.name FROM products p WHERE p.barcode=$b UNION SELECT p.id, p.name || ' ' || v.color || ' ' || v.size FROM product_variants v JOIN products p ON p.id=v.product_id WHERE v.barcode=$b UNION SELECT p.id, p.name || ' ' || k.name FROM product_packages k JOIN products p ON p.id=k.product_id WHERE k.barcode=$b",
                r => (r.GetInt64(0), r.GetString(1)), ("$b", bar)).FirstOrDefault();
            if (outro.Item2 is not null && outro.Item1 != id) return $"O código de barras {bar} já pertence a \"{outro.Item2.Trim()}\".";
        }
        return null;
    }

    /// <summary>
    /// Takes the highest code made only of digits and adds 1, padded to at least 4 digits. For
    /// example, codes "0007" and "A12" give "0008", and no numeric code gives "0001".
    /// </summary>
    private string NextCode() =>
        db.Query("SELECT COALESCE(MAX(CAST(code AS INTEGER)),0)+1 FROM products WHERE code GLOB '[0-9]*' AND code NOT GLOB '*[^0-9]*'",
            r => r.GetInt64(0)).First().ToString("D4");

    /// <summary>
    /// The code is left out here because Create and Update handle it differently. The product
    /// barcode is stored as null when the product has variants.
    /// </summary>
    private static (string, object?)[] Params(ProductReq r) =>
    [
        ("$name", r.Name), ("$ref", r.Reference), ("$g", r.GroupId is > 0 ? r.GroupId : null), ("$unit", r.Unit), ("$brand", r.Brand),
        ("$bar", r.HasVariants ? null : r.Barcode), ("$cost", r.CostPrice), ("$price", r.SalePrice), ("$min", r.MinStock),
        ("$hv", r.HasVariants ? 1 : 0), ("$notes", r.Notes),
        ("$ncm", r.Ncm), ("$cest", r.Cest), ("$org", r.Origin), ("$cfop", r.Cfop), ("$cst", r.Cst), ("$tu", r.TaxUnit),
        ("$active", r.Active ? 1 : 0)
    ];

    public long Create(ProductReq r)
    {
        // A null code is replaced by NextCode.
        db.Execute("INSERT INTO products(code,reference,name,group_id,unit,brand,barcode,cost_price,sale_price,min_stock,has_variants,notes,ncm,cest,origin,cfop,cst,tax_unit,active) VALUES($code,$ref,$name,$g,$unit,$brand,$bar,$cost,$price,$min,$hv,$notes,$ncm,$cest,$org,$cfop,$cst,$tu,$active)",
            [.. Params(r), ("$code", r.Code ?? NextCode())]);
        var id = db.Query("SELECT last_insert_rowid()", r => r.GetInt64(0)).First();
        // Variants and packages are synced after the product row exists, because they need its new
        // id.
        SyncVariants(id, r.Variants ?? []);
        SyncPackages(id, r.Packages ?? []);
        return id;
    }

    public void Update(long id, ProductReq r)
    {
        // COALESCE keeps the current code when the request has none, so a blank code never erases
        // it.
        db.Execute("UPDATE products SET code=COALESCE($code,code),reference=$ref,name=$name,group_id=$g,unit=$unit,brand=$brand,barcode=$bar,cost_price=$cost,sale_price=$price,min_stock=$min,has_variants=$hv,notes=$notes,ncm=$ncm,cest=$cest,origin=$org,cfop=$cfop,cst=$cst,tax_unit=$tu,active=$active,updated_at=datetime('now','localtime') WHERE id=$id",
            [.. Params(r), ("$code", r.Code), ("$id", id)]);
        SyncVariants(id, r.Variants ?? []);
        SyncPackages(id, r.Packages ?? []);
    }

    /// <summary>Embalagens dos VAREJISTAS (caixa, fardo…): preço específico e, se tiverem,
    /// o próprio código de barras. Casa por id (com fallback de nome); as retiradas são inativadas.</summary>
    private void SyncPackages(long pid, PackageReq[] list)
    {
        // Existing rows are read before the barcodes are cleared. Rows not claimed by any request
        // item end up inactive.
        var atuais = db.Query("SELECT id,name FROM product_packages WHERE product_id=$p", x => (x.GetInt64(0), x.GetString(1)), ("$p", pid));
        var keep = new HashSet<long>();
        // O código vai para a embalagem ANTES de outras do mesmo produto receberem o seu nos
        // UPDATEs seguintes: esvaziar primeiro evita uma colisão passageira da UNIQUE global
        // de código de barras.
        db.Execute("UPDATE product_packages SET barcode=NULL WHERE product_id=$p", ("$p", pid));
        foreach (var k in list)
        {
            // An item is matched by id first. An item whose id matches no existing row falls back
            // to matching by name.
            var m = atuais.FirstOrDefault(e => e.Item1 > 0 && e.Item1 == k.Id);
            // The name fallback ignores case. It only takes rows that no request item names by id,
            // so a row claimed by id is not matched again by name.
            if (m.Item1 == 0) m = atuais.FirstOrDefault(e => !list.Any(o => o.Id == e.Item1) && string.Equals(e.Item2, k.Name, StringComparison.OrdinalIgnoreCase));
            if (m.Item1 > 0)
            {
                db.Execute("UPDATE product_packages SET name=$n,factor=$f,barcode=$b,sale_price=$sp,active=$a WHERE id=$i",
                    ("$n", k.Name), ("$f", (double)k.Factor), ("$b", k.Barcode), ("$sp", k.SalePrice), ("$a", k.Active ? 1 : 0), ("$i", m.Item1));
                keep.Add(m.Item1);
            }
            else
                db.Execute("INSERT INTO product_packages(product_id,name,factor,barcode,sale_price,active) VALUES($p,$n,$f,$b,$sp,$a)",
                    ("$p", pid), ("$n", k.Name), ("$f", (double)k.Factor), ("$b", k.Barcode), ("$sp", k.SalePrice), ("$a", k.Active ? 1 : 0));
        }
        // Packages that were not matched are deactivated rather than deleted.
        foreach (var m in atuais.Where(e => !keep.Contains(e.Item1)))
            db.Execute("UPDATE product_packages SET active=0 WHERE id=$i", ("$i", m.Item1));
    }

    private void SyncVariants(long pid, VariantReq[] list)
    {
        // Existing variants are read before their barcodes are cleared, and matched against the
        // request below.
        var atuais = db.Query("SELECT id,color,size FROM product_variants WHERE product_id=$p", r => (r.GetInt64(0), r.GetString(1), r.GetString(2)), ("$p", pid));
        var keep = new HashSet<long>();
        // Esvazia primeiro os códigos: reatribuir uma barra SEM TIRÁ-LA esbarraria na UNIQUE
        // global de código de barras quando a barra troca de variação.
        db.Execute("UPDATE product_variants SET barcode=NULL WHERE product_id=$p", ("$p", pid));
        // Rows sent with an id go first, and a row without one never takes a row another names by
        // id: a variant renamed in the form and a new one with its old colour and size both stay.
        foreach (var v in list.OrderBy(x => x.Id is > 0 ? 0 : 1))
        {
            var m = atuais.FirstOrDefault(e => e.Item1 > 0 && e.Item1 == v.Id);
            // Colour and size are both compared ignoring case. A request item with an unknown id
            // also falls back to this match.
            if (m.Item1 == 0) m = atuais.FirstOrDefault(e => !list.Any(o => o.Id == e.Item1) && string.Equals(e.Item2, v.Color, StringComparison.OrdinalIgnoreCase) && string.Equals(e.Item3, v.Size, StringComparison.OrdinalIgnoreCase));
            if (m.Item1 > 0)
            {
                db.Execute("UPDATE product_variants SET color=$c,size=$s,barcode=$b,sale_price=$sp,active=$a WHERE id=$i",
                    ("$c", v.Color), ("$s", v.Size), ("$b", v.Barcode), ("$sp", v.SalePrice), ("$a", v.Active ? 1 : 0), ("$i", m.Item1));
                keep.Add(m.Item1);
            }
            else
                db.Execute("INSERT INTO product_variants(product_id,color,size,barcode,sale_price,active) VALUES($p,$c,$s,$b,$sp,$a)",
                    ("$p", pid), ("$c", v.Color), ("$s", v.Size), ("$b", v.Barcode), ("$sp", v.SalePrice), ("$a", v.Active ? 1 : 0));
        }
        // variações removidas: inativadas (preserva o histórico de movimentações)
        foreach (var m in atuais.Where(e => !keep.Contains(e.Item1)))
            db.Execute("UPDATE product_variants SET active=0 WHERE id=$i", ("$i", m.Item1));
    }

    /// <summary>Reserva um lote de etiquetas internas — prefixo 20 com o GERADOR
    /// (sequência contínua entre produtos) — já pulando os códigos que já estão em uso
    /// em produtos, variações ou embalagens.</summary>
    private readonly object _eanLock = new();
    public List<string> NextBarcodes(int count)
    {
        // The count is clamped to between 1 and 500.
        count = Math.Clamp(count, 1, 500);
        // The lock serializes callers that share this instance, so two callers never both read the
        // same counter value.
        lock (_eanLock)
        {
            // A missing or unparsable counter starts at 0.
            long seq = long.TryParse(db.Get("ean_seq"), out var s) ? s : 0;
            var lote = new List<string>();
            while (lote.Count < count)
            {
                seq++;
                // The prefix "20" plus the counter padded to 10 digits gives the 12 digits before
                // the check digit.
                var baseCode = "20" + seq.ToString("D10");
                int sum = 0;
                // This is the EAN-13 check digit: digits are weighted 1, 3, 1, 3 from the left.
                // For counter 1, "200000000001" sums 2*1 + 1*3 = 5.
                for (int i = 0; i < 12; i++) sum += (baseCode[i] - '0') * (i % 2 == 0 ? 1 : 3);
                // The check digit is (10 - sum mod 10) mod 10. For a sum of 5 it is 5, giving
                // "2000000000015".
                var ean = baseCode + ((10 - sum % 10) % 10);
                var ocupado = db.Query(
                    "SELECT 1 FROM products WHERE barcode=$b UNION SELECT 1 FROM product_variants WHERE barcode=$b UNION SELECT 1 FROM product_packages WHERE barcode=$b",
                    r => 1, ("$b", ean)).Count > 0;
                // Codes already held by a product, variant or package are skipped, but their
                // counter values are still used up.
                if (!ocupado) lote.Add(ean);
            }
            // The last counter value tried is saved, including skipped ones, so the next batch
            // starts after it.
            db.Set("ean_seq", seq.ToString());
            return lote;
        }
    }

    /// <summary>
    /// Turns a product on or off without deleting it, and stamps updated_at.
    /// </summary>
    public void SetActive(long id, bool active) =>
        db.Execute("UPDATE products SET active=$a, updated_at=datetime('now','localtime') WHERE id=$i", ("$a", active ? 1 : 0), ("$i", id));
}
