/*
 * Imports products from a spreadsheet in two steps. Parse turns .xlsx bytes (read from the zip's
 * shared strings and lowest-numbered worksheet) or CSV bytes into a header plus padded rows, and
 * stores them in a static in-memory session under a random token. Plan and Run both take that
 * token and a field-to-column map, which Guess can suggest. Each rebuilds the product groups from
 * the stored rows through Lines, Build and ExistingId. Run then writes new products, groups and
 * initial stock, or updates price and cost of existing simple products, and removes the session.
 * Sessions older than 30 minutes are purged only when Parse runs.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

/// <summary>
/// Importa produtos a partir de planilha (.xlsx / .csv). Parser próprio: lê o xlsx direto do zip
/// (sharedStrings + primeira aba), sem dependência externa.
/// </summary>
public class ProductImport
{
  Products products; Stock stock; Database db;
  public ProductImport(Products products, Stock stock, Database db) { this.products = products; this.stock = stock; this.db = db; }

  /// <summary>Campos canônicos que a gente reconhece. Cada um tem sinônimos para casar o cabeçalho do cliente.</summary>
  public static readonly string[] Fields = { "name", "reference", "barcode", "price", "cost", "group", "unit", "brand", "stock", "color", "size", "ncm" };
  /// <summary>
  /// Every entry in Fields needs a key here, because Guess reads Synonyms[f] for each field and a
  /// missing key throws. Values are compared against Norm output, so they must be lowercase,
  /// unaccented letters and digits only.
  /// </summary>
  static readonly Dictionary<string, string[]> Synonyms = new()
  {
    ["name"] = ["nome", "produto", "descricao", "descricaoproduto", "item", "mercadoria", "nomedoproduto"],
    ["reference"] = ["referencia", "ref", "sku", "modelo", "refer"],
    ["barcode"] = ["codigodebarras", "codbarras", "codigobarras", "ean", "ean13", "gtin", "barras", "codbarra", "codigodebarra"],
    ["price"] = ["preco", "precovenda", "precodevenda", "valor", "valorvenda", "venda", "valordevenda"],
    ["cost"] = ["custo", "precocusto", "precodecusto", "valorcusto", "custounitario", "compra", "precocompra"],
    ["group"] = ["grupo", "categoria", "departamento", "secao", "familia"],
    ["unit"] = ["unidade", "un", "und", "unid"],
    ["brand"] = ["marca", "fabricante"],
    ["stock"] = ["estoque", "estoqueinicial", "quantidade", "qtd", "qtde", "saldo"],
    ["color"] = ["cor"],
    ["size"] = ["tamanho", "tam", "numeracao", "numero"],
    ["ncm"] = ["ncm"],
  };

  /// <summary>
  /// Counts non-blank rows after the header; blank lines are not counted.
  /// </summary>
  public const int MaxRows = 5000;

  /// <summary>
  /// Accented and Plain are parallel tables of 50 characters each: Norm replaces the character at
  /// index k of Accented with Plain[k], so both must keep the same length and order.
  /// </summary>
  const string Accented = "áàâãäåéèêëíìîïóòôõöúùûüçñÁÀÂÃÄÅÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇÑ";
  const string Plain = "aaaaaaeeeeiiiiooooouuuucnAAAAAAEEEEIIIIOOOOOUUUUCN";

  /// <summary>Sessões de preview vivem na memória do servidor. Expiram em 30 min.</summary>
  static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime At, List<string> Headers, List<string[]> Rows)> Sessions = new();

  /// <summary>
  /// Passo 1: recebe o arquivo, devolve o cabeçalho e as linhas lidas.
  /// Guarda a planilha numa sessão e devolve um token; o passo 2 usa o token.
  /// </summary>
  public (string Error, string Token, List<string> Headers, List<string[]> Preview) Parse(byte[] data, string fileName)
  {
    List<string[]> all;
    try
    {
      // The extension picks the reader: ".xls" throws InvalidDataException to reach the
      // unsupported-format message, and any name that is not .xlsx or .xls is read as CSV. A bad
      // zip or a workbook without a worksheet also throws InvalidDataException and gets the same
      // message.
      all = fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? ReadXlsx(data)
          : fileName.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) ? throw new InvalidDataException("old")
          : ReadCsv(data);
    }
    catch (InvalidDataException) { return ("Formato não suportado. Salve a planilha como .xlsx (Excel) ou .csv e envie de novo.", "", [], []); }
    catch (Exception ex) { return ("Não consegui ler o arquivo: " + ex.Message, "", [], []); }

    // Blank rows before the header are dropped, so the header is the first non-blank row. Blank rows
    // after it stay (Lines skips them), so each row keeps its spreadsheet line number.
    var lead = all.TakeWhile(r => r.All(string.IsNullOrWhiteSpace)).Count();
    // Counts non-blank rows in the whole file, header included, so filled - 1 is the number of
    // products. Example: header, 3 products and 2 blank lines give filled = 4 and 3 products.
    var filled = all.Count(r => r.Any(c => !string.IsNullOrWhiteSpace(c)));
    all = all.Skip(lead).ToList();
    // This check must come before width is computed, because an empty file leaves all empty and
    // Max would throw.
    if (filled < 2) return ("A planilha precisa ter o cabeçalho e ao menos uma linha de produto.", "", [], []);
    if (filled - 1 > MaxRows) return ($"A planilha tem {filled - 1} linhas; o limite é {MaxRows} por importação. Divida em partes.", "", [], []);

    // The longest row sets the width, so every row and the header get the same number of columns.
    var width = all.Max(r => r.Length);
    // Blank or missing header cells get a 1-based placeholder name, e.g. the third blank header
    // becomes "Coluna 3".
    var headers = Enumerable.Range(0, width).Select(i => i < all[0].Length && !string.IsNullOrWhiteSpace(all[0][i]) ? all[0][i].Trim() : $"Coluna {i + 1}").ToList();
    var rows = Enumerable.Repeat(Array.Empty<string>(), lead).Concat(all.Skip(1)).Select(r => Enumerable.Range(0, width).Select(i => i < r.Length ? r[i].Trim() : "").ToArray()).ToList();

    foreach (var stale in Sessions.Where(s => DateTime.Now - s.Value.At > TimeSpan.FromMinutes(30)).Select(s => s.Key).ToList())
      Sessions.TryRemove(stale, out _);
    // The "N" format gives 32 hex digits without hyphens.
    var token = Guid.NewGuid().ToString("N");
    Sessions[token] = (DateTime.Now, headers, rows);

    // A null error means success. Preview carries every stored row, not just the first few.
    return (null, token, headers, rows);
  }

  /// <summary>Normaliza para comparar cabeçalhos: tira acento, passa para minúscula e mantém só letras e dígitos.</summary>
  static string Norm(string s)
  {
    // Example: "Código de Barras" becomes "codigodebarras". Accents outside the table stay as they
    // are, and spaces and punctuation are dropped.
    var sb = new StringBuilder();
    foreach (char ch in s)
    {
      int k = Accented.IndexOf(ch);
      char c = k >= 0 ? Plain[k] : ch;
      if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
    }
    return sb.ToString();
  }

  /// <summary>Palpite de coluna por nome, normalizado (acento/caixa/espaço ignorados).</summary>
  public static Dictionary<string, int> Guess(List<string> headers)
  {
    // Fields are tried in their declared order, so earlier fields win a contested column. Each
    // column is used at most once, and the leftmost matching header is taken. Fields with no match
    // are absent from the map. Example: headers "Produto", "Valor", "Custo" give name 0, price 1,
    // cost 2.
    var map = new Dictionary<string, int>();
    var used = new HashSet<int>();
    foreach (var f in Fields)
    {
      for (int i = 0; i < headers.Count; i++)
      {
        if (used.Contains(i)) continue;
        if (Synonyms[f].Contains(Norm(headers[i]))) { map[f] = i; used.Add(i); break; }
      }
    }
    return map;
  }

  // ---------- leitura ----------

  static List<string[]> ReadCsv(byte[] data)
  {
    string text;
    // Strict UTF-8 throws on invalid bytes, which triggers the Windows-1252 fallback. The
    // code-pages provider must be registered before code page 1252 can be used on .NET Core.
    try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data); }
    catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); text = Encoding.GetEncoding(1252).GetString(data); }   // Excel BR salva CSV em ANSI
    // GetString keeps a leading BOM, so it is stripped here before it can stick to the first
    // header.
    text = text.TrimStart('\uFEFF');

    var firstLine = text.Split('\n', 2)[0];
    char[] seps = [';', ',', '\t', '|'];
    // The separator is the candidate seen most often in the first raw line. OrderByDescending is
    // stable, so ties follow array order, and a line with no separator yields ';'. Example:
    // "a,b;c,d" has two commas and one ';', so ',' wins.
    char sep = seps.OrderByDescending(c => firstLine.Count(x => x == c)).First();

    var rows = new List<string[]>();
    var cur = new List<string>();
    var field = new StringBuilder();
    bool quoted = false;
    for (int i = 0; i < text.Length; i++)
    {
      char ch = text[i];
      if (quoted)
      {
        // Inside quotes, a doubled quote adds one literal quote and skips the second, and a single
        // quote ends quoted mode. Separators and newlines are kept as text while quoted.
        if (ch == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else quoted = false; }
        else field.Append(ch);
        continue;
      }
      // A quote opens quoted mode even in the middle of a field, without clearing what was already
      // read.
      if (ch == '"') { quoted = true; continue; }
      if (ch == sep) { cur.Add(field.ToString()); field.Clear(); continue; }
      if (ch == '\n' || ch == '\r')
      {
        // "\r\n" ends a single row, and a lone "\r" or "\n" also ends one. A blank line becomes a
        // one-cell row [""], which Parse treats as blank.
        if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
        cur.Add(field.ToString()); field.Clear();
        rows.Add(cur.ToArray()); cur = [];
        continue;
      }
      field.Append(ch);
    }
    // Flushes a last row that has no trailing newline. A trailing newline leaves both empty, so no
    // extra row is added.
    if (field.Length > 0 || cur.Count > 0) { cur.Add(field.ToString()); rows.Add(cur.ToArray()); }
    return rows;
  }

  static List<string[]> ReadXlsx(byte[] data)
  {
    using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(data), System.IO.Compression.ZipArchiveMode.Read);
    XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    // Shared strings: índice → texto. Pode não existir se a planilha só tem números.
    var strings = new List<string>();
    var ssEntry = zip.GetEntry("xl/sharedStrings.xml");
    if (ssEntry != null)
    {
      using var s = ssEntry.Open();
      // Each si concatenates all its t descendants, so rich-text cells split into runs come back
      // as one string.
      strings = XDocument.Load(s).Descendants(ns + "si")
        .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))).ToList();
    }

    // Primeira aba: a worksheet de menor número.
    var sheet = zip.Entries
      .Where(e => Regex.IsMatch(e.FullName, @"^xl/worksheets/sheet\d+\.xml$"))
      .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"(\d+)\.xml$").Groups[1].Value))
      .FirstOrDefault() ?? throw new InvalidDataException("sem planilha");

    XDocument doc;
    using (var s = sheet.Open()) doc = XDocument.Load(s);

    var rows = new List<string[]>();
    foreach (var row in doc.Descendants(ns + "row"))
    {
      var cells = new Dictionary<int, string>();
      foreach (var c in row.Elements(ns + "c"))
      {
        // The column comes from the cell reference, and cells without one get -1 and are skipped.
        int col = ColIndex((string)c.Attribute("r") ?? "");
        if (col < 0) continue;
        var type = (string)c.Attribute("t");
        var raw = c.Element(ns + "v")?.Value ?? "";
        // Shared-string indexes that do not parse or are out of range give "". Any type not
        // listed, numbers included, goes through Num, which returns text that is not a number
        // unchanged.
        string val = type switch
        {
          "s" => int.TryParse(raw, out var idx) && idx < strings.Count ? strings[idx] : "",
          "inlineStr" => string.Concat(c.Descendants(ns + "t").Select(x => x.Value)),
          "b" => raw == "1" ? "Sim" : "Não",
          _ => Num(raw),
        };
        cells[col] = val;
      }
      // Excel leaves empty rows out of the sheet: the gap is filled so each row keeps its sheet number.
      if (int.TryParse((string)row.Attribute("r"), out var number)) while (rows.Count < number - 1) rows.Add([]);
      // Column gaps are filled with "" up to the highest column used in that row.
      rows.Add(cells.Count == 0 ? [] : Enumerable.Range(0, cells.Keys.Max() + 1).Select(i => cells.GetValueOrDefault(i, "")).ToArray());
    }
    return rows;
  }

  /// <summary>"C3" → 2 (coluna 0-based). -1 se o ref for inválido.</summary>
  static int ColIndex(string cellRef)
  {
    // Only uppercase letters count. Example: "AB12" gives A=1, then 1*26+2=28, minus 1 = 27.
    var m = Regex.Match(cellRef, @"^([A-Z]+)");
    if (!m.Success) return -1;
    int n = 0;
    foreach (char ch in m.Groups[1].Value) n = n * 26 + (ch - 'A' + 1);
    return n - 1;
  }

  /// <summary>Número do xlsx vem como "1234.5"; troca ponto por vírgula e tira .0.</summary>
  static string Num(string v)
  {
    // Whole numbers below 1e15 come out as plain digits, e.g. "3.0" gives "3". Other values are
    // rounded to 4 decimals with a comma, e.g. "1234.5" gives "1234,5", which ParseDecimal reads
    // back.
    if (!double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n)) return v;
    if (Math.Abs(n - Math.Round(n)) < 1e-9 && Math.Abs(n) < 1e15)
      return ((long)Math.Round(n)).ToString(System.Globalization.CultureInfo.InvariantCulture);
    return Math.Round((decimal)n, 4).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
  }

  // ---------- números ----------

  /// <summary>
  /// "1.234,50" → 1234.50, "49,90"→49.9, "49.90"(inglês)→49.9, "R$ 49,90"→49.9, "50"→50.
  /// A planilha pode ter vindo de qualquer Excel — aceita os dois formatos.
  /// </summary>
  public static decimal? ParseDecimal(string s)
  {
    if (string.IsNullOrWhiteSpace(s)) return null;
    s = s.Trim();
    // Removes "R$" in any case and every whitespace character, so "R$ 1 234,50" becomes "1234,50".
    s = Regex.Replace(s, @"(?i)r\$|\s", "");
    if (s.Length == 0) return null;

    // When both marks are present, the later one is the decimal point: "1.234,50" gives "1234.50"
    // and "1,234.50" gives "1234.50". A comma alone is decimal, so "1,000" is 1. A dot alone is a
    // thousands mark only in the form "1.000" or "12.345.678". Several commas, as in "1,2,3",
    // become "1.2.3" and fail to parse.
    int lastComma = s.LastIndexOf(','), lastDot = s.LastIndexOf('.');
    if (lastComma >= 0 && lastDot >= 0)
      s = lastComma > lastDot ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
    else if (lastComma >= 0) s = s.Replace(',', '.');
    else if (lastDot >= 0 && Regex.IsMatch(s, @"^\d{1,3}(\.\d{3})+$")) s = s.Replace(".", "");   // "1.000" = mil

    return decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
  }

  // ---------- agrupamento ----------

  sealed class Line
  {
    /// <summary>
    /// Row is the spreadsheet line number, and Error holds the first problem found in that line.
    /// </summary>
    public int Row;
    public string Name = "", Ref = "", Bar = "", Group = "", Unit = "", Brand = "", Color = "", Size = "", Ncm = "";
    public decimal? Price, Cost, Stock;
    public string Error;
    public bool PriceBlank;
  }

  sealed class Group
  {
    public string Name = "", Ref = "", GroupName = "", Unit = "", Brand = "", Ncm = "";
    public List<Line> Lines = new();
    public decimal Stock; public decimal Price; public decimal? Cost;
    /// <summary>
    /// Build sets Status to "novo", "existe" or "erro", and Plan and Run branch on these exact
    /// strings.
    /// </summary>
    public string Status = "novo";
    public bool HasVariants;
    public string Message;
    public List<(string Color, string Size, decimal Qty)> Variants = new();
    public long? ExistingId;
    public ProductReq Req;   // montado e validado no preview; o passo 2 só grava
  }

  List<Line> Lines(List<string[]> rows, Dictionary<string, int> m)
  {
    // A field that is unmapped, mapped to a negative index or past the end of the row reads as "".
    string Cell(string[] r, string f) => m.TryGetValue(f, out var i) && i >= 0 && i < r.Length ? r[i].Trim() : "";
    var lines = new List<Line>();
    for (int i = 0; i < rows.Count; i++)
    {
      var r = rows[i];
      if (r.All(string.IsNullOrWhiteSpace)) continue;
      var ln = new Line
      {
        Row = i + 2,
        Name = Cell(r, "name"), Ref = Cell(r, "reference"), Bar = Cell(r, "barcode"), Group = Cell(r, "group"),
        Unit = Cell(r, "unit"), Brand = Cell(r, "brand"), Color = Cell(r, "color"), Size = Cell(r, "size"), Ncm = Cell(r, "ncm"),
      };
      // A nameless row is kept with only its error, and its numbers are not parsed.
      if (ln.Name.Length == 0) { ln.Error = "linha sem nome do produto"; lines.Add(ln); continue; }
      // Catches barcodes that Excel showed as exponents, such as "7,89E+12". The later checks use
      // ??=, so this first error is kept.
      if (Regex.IsMatch(ln.Bar, @"^\d+([.,]\d+)?[eE][+-]?\d+$"))
        ln.Error = "código de barras em notação científica (formate a coluna como Texto no Excel)";

      var priceStr = Cell(r, "price");
      ln.PriceBlank = priceStr.Length == 0;
      ln.Price = ParseDecimal(priceStr);
      // A blank price stays null without error, and null < 0 is false, so the negative check skips
      // it.
      if (priceStr.Length > 0 && ln.Price == null) ln.Error ??= "preço inválido \"" + priceStr + "\"";
      if (ln.Price < 0) ln.Error ??= "preço negativo";
      var costStr = Cell(r, "cost");
      ln.Cost = ParseDecimal(costStr);
      if (costStr.Length > 0 && ln.Cost == null) ln.Error ??= "custo inválido \"" + costStr + "\"";
      var stockStr = Cell(r, "stock");
      ln.Stock = ParseDecimal(stockStr);
      if (stockStr.Length > 0 && ln.Stock == null) ln.Error ??= "estoque inválido \"" + stockStr + "\"";
      if (ln.Stock < 0) ln.Error ??= "estoque negativo";

      lines.Add(ln);
    }
    return lines;
  }

  /// <summary>Acha um produto que já existe (código de barras → referência → nome).</summary>
  long? ExistingId(string name, string reference, IEnumerable<string> barcodes)
  {
    foreach (var b in barcodes.Where(b => b.Length > 0))
    {
      var hit = db.Query(
        "SELECT p.id FROM products p WHERE p.barcode=$b UNION SELECT v.product_id FROM product_variants v WHERE v.barcode=$b UNION SELECT k.product_id FROM product_packages k WHERE k.barcode=$b",
        x => x.GetInt64(0), ("$b", b)).FirstOrDefault();
      if (hit > 0) return hit;
    }
    if (reference.Length > 0)
    {
      var hit = db.Query("SELECT id FROM products WHERE reference=$r COLLATE NOCASE", x => x.GetInt64(0), ("$r", reference)).FirstOrDefault();
      if (hit > 0) return hit;
    }
    var byName = db.Query("SELECT id FROM products WHERE name=$n COLLATE NOCASE", x => x.GetInt64(0), ("$n", name)).FirstOrDefault();
    return byName > 0 ? byName : null;
  }

  List<Group> Build(List<string[]> rows, Dictionary<string, int> m)
  {
    var groups = new List<Group>();
    var byKey = new Dictionary<string, Group>();
    // Barcode repetido entre grupos diferentes: checa aqui, linha a linha.
    var barsSeen = new Dictionary<string, int>();

    foreach (var ln in Lines(rows, m))
    {
      if (ln.Error != null)
      {
        // Mantém na prévia como "erro" para aparecer no resumo.
        groups.Add(new Group { Name = ln.Name.Length > 0 ? ln.Name : "(linha " + ln.Row + ")", Lines = { ln }, Status = "erro", Message = $"Linha {ln.Row}: {ln.Error}." });
        continue;
      }
      // Lines with the same reference and name, ignoring case, merge into one product. The same
      // name with a different reference makes a separate product.
      var key = ln.Ref.ToLowerInvariant() + "|" + ln.Name.ToLowerInvariant();
      if (!byKey.TryGetValue(key, out var g)) { g = new Group { Name = ln.Name, Ref = ln.Ref, GroupName = ln.Group, Unit = ln.Unit, Brand = ln.Brand, Ncm = ln.Ncm }; byKey[key] = g; groups.Add(g); }
      g.Lines.Add(ln);
    }

    foreach (var g in groups.Where(g => g.Status != "erro"))
    {
      bool variant = g.Lines.Any(l => l.Color.Length > 0 || l.Size.Length > 0);
      g.HasVariants = variant;
      var first = g.Lines[0];
      // Price comes from the first line only, and cost from the first line with a positive cost.
      g.Price = first.Price ?? 0;
      g.Cost = g.Lines.Select(l => l.Cost).FirstOrDefault(c => c != null && c > 0);
      if (!variant && g.Lines.Count > 1)
        g.Message = "Linha(s) repetida(s) ignorada(s): " + string.Join(", ", g.Lines.Skip(1).Select(l => l.Row)) + ".";

      if (variant && g.Lines.Any(l => l.Color.Length == 0 && l.Size.Length == 0))
      {
        g.Status = "erro";
        g.Message = $"Linha {g.Lines.First(l => l.Color.Length == 0 && l.Size.Length == 0).Row}: produto com grade precisa de cor ou tamanho em todas as linhas.";
        continue;
      }
      // A product without variants keeps only its first line, so repeated lines add nothing to
      // stock.
      var kept = variant ? g.Lines : [first];
      g.Variants = variant
        ? kept.Select(l => (l.Color, l.Size, l.Stock ?? 0)).ToList()
        : new();
      g.Stock = kept.Sum(l => l.Stock ?? 0);

      var bars = kept.Select(l => l.Bar).Where(b => b.Length > 0).ToList();
      // Example: two size lines sharing barcode 789 mark the whole product as an error.
      var dupBar = bars.GroupBy(c => c).FirstOrDefault(x => x.Count() > 1);
      if (dupBar != null) { g.Status = "erro"; g.Message = "Código de barras " + dupBar.Key + " repetido dentro do produto."; continue; }
      foreach (var b in bars)
        if (barsSeen.TryGetValue(b, out var other))
        { g.Status = "erro"; g.Message = $"Código de barras {b} já usado na linha {other}."; break; }
      if (g.Status == "erro") continue;

      // Only barcodes of the kept lines are looked up, then the reference, then the name.
      long? existing = ExistingId(g.Name, g.Ref, bars);
      if (existing != null)
      {
        // Atualiza depois; não monta ProductReq.
        g.Status = "existe"; g.ExistingId = existing; g.Message = (g.Message == null ? "" : g.Message + " ") + "Já cadastrado.";
        continue;
      }

      var req = new ProductReq(
        Reference: g.Ref.Length > 0 ? g.Ref : null,
        Name: g.Name,
        GroupId: null,   // resolve em Run (pode ter criado grupo novo)
        Unit: g.Unit.Length > 0 ? g.Unit : "UN",
        Brand: g.Brand.Length > 0 ? g.Brand : null,
        Barcode: variant ? null : (first.Bar.Length > 0 ? first.Bar : null),
        CostPrice: g.Cost, SalePrice: g.Price,
        HasVariants: variant,
        Ncm: g.Ncm.Length > 0 ? g.Ncm : null,
        Code: null, MinStock: null, Notes: null, Cest: null, Origin: null, Cfop: null, Cst: null, TaxUnit: null,
        Variants: variant ? kept.Select(l => new VariantReq(null, l.Color, l.Size, l.Bar.Length > 0 ? l.Bar : null, l.Price > 0 && l.Price != g.Price ? l.Price : null, true)).ToArray() : null);

      // Validate returns either an error message or the cleaned request that Run later creates.
      var err = products.Validate(req, null, out var clean);
      if (err != null) { g.Status = "erro"; g.Message = err; continue; }
      g.Req = clean;

      foreach (var b in bars) barsSeen[b] = g.Lines.First(l => l.Bar == b).Row;
      // A zero price only adds a warning, and the product is still created as new.
      if (g.Price == 0) g.Message = (g.Message == null ? "" : g.Message + " ") + "Sem preço de venda.";
    }
    return groups;
  }

  public (string Error, ImportPlan Plan) Plan(ImportReq r)
  {
    if (r.Token == null || !Sessions.TryGetValue(r.Token, out var s)) return ("A planilha expirou. Envie o arquivo de novo.", null);
    var m = r.Cols ?? new();
    if (!m.ContainsKey("name")) return ("Escolha qual coluna é o nome do produto.", null);
    // Plan writes nothing, but Build still queries the database for existing products.
    var groups = Build(s.Rows, m);
    var preview = groups.Select(g => new ImportItem(g.Name, g.Ref.Length > 0 ? g.Ref : null, g.GroupName.Length > 0 ? g.GroupName : null, g.Variants.Count, g.Stock, g.Price, g.Status, g.Message, g.Lines[0].Row)).ToList();
    // Counts are total, new, existing and error groups, then variants and stock of new groups
    // only.
    return (null, new ImportPlan(groups.Count, groups.Count(g => g.Status == "novo"), groups.Count(g => g.Status == "existe"), groups.Count(g => g.Status == "erro"), groups.Where(g => g.Status == "novo").Sum(g => g.Variants.Count), groups.Where(g => g.Status == "novo").Sum(g => g.Stock), preview));
  }

  /// <summary>Passo 2: grava. Cada produto via Products.Create — se um falha, os outros gravam.</summary>
  public (string Error, object Result) Run(ImportReq r, string user)
  {
    if (r.Token == null || !Sessions.TryGetValue(r.Token, out var s)) return ("A planilha expirou. Envie o arquivo de novo.", null);
    var m = r.Cols ?? new();
    if (!m.ContainsKey("name")) return ("Escolha qual coluna é o nome do produto.", null);
    // Groups are rebuilt from the stored rows, so Run sees the database as it is now. A product
    // created since Plan ran now counts as existing.
    var groups = Build(s.Rows, m);

    int created = 0, variants = 0, stockRows = 0, updated = 0;
    var failed = new List<string>();

    foreach (var g in groups)
    {
      try
      {
        if (g.Status == "erro") { failed.Add(g.Name + ": " + g.Message); continue; }

        if (g.Status == "existe")
        {
          if (r.UpdateExisting && g.ExistingId is { } eid)
          {
            // Atualiza só preço e custo — o resto (estoque, grupo, marca) a planilha muitas vezes vem pela metade
            // e sobrescrever transformaria "deixa em branco" em apagar o que já estava certo.
            bool hasVar = db.Query("SELECT has_variants FROM products WHERE id=$i", x => x.GetInt32(0), ("$i", eid)).FirstOrDefault() != 0;
            if (!hasVar && !g.HasVariants)   // produto simples existente: preço da planilha vence
            {
              // A zero price keeps the stored sale price, and a null or non-positive cost keeps
              // the stored cost.
              db.Execute("UPDATE products SET sale_price=CASE WHEN $p>0 THEN $p ELSE sale_price END, cost_price=COALESCE($c,cost_price), updated_at=datetime('now','localtime') WHERE id=$i",
                ("$p", (double)g.Price), ("$c", g.Cost != null && g.Cost > 0 ? (double)g.Cost : null), ("$i", eid));
              updated++;
            }
          }
          continue;
        }

        // Grupo: cria se não existe.
        long? gid = null;
        if (g.GroupName.Length > 0)
        {
          var (newId, grErr) = products.AddGroup(g.GroupName);
          // If AddGroup returns an error, the product is still created, without a group.
          if (grErr == null) gid = newId;
        }

        var newProdId = products.Create(g.Req with { GroupId = gid });
        created++;

        if (g.HasVariants)
        {
          // Variants are read back after creation to get their ids. They are matched to sheet
          // lines by color and size, ignoring case, and lines with zero stock or no match are
          // skipped.
          var vars = products.Get(newProdId).Variants;
          variants += vars.Length;
          foreach (var (color, size, qty) in g.Variants.Where(v => v.Qty > 0))
          {
            var v = vars.FirstOrDefault(x => string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Size, size, StringComparison.OrdinalIgnoreCase));
            if (v == null) continue;
            stock.Add(newProdId, v.Id, "entrada", qty, g.Cost, "importacao", null, "Estoque inicial (importação de planilha)", user);
            stockRows++;
          }
        }
        else if (g.Stock > 0)
        {
          // A product without variants gets its stock entry with variant id 0.
          stock.Add(newProdId, 0, "entrada", g.Stock, g.Cost, "importacao", null, "Estoque inicial (importação de planilha)", user);
          stockRows++;
        }
      }
      catch (Exception ex) { failed.Add(g.Name + ": " + ex.Message); }
    }

    // Removing the token makes a repeated Run or Plan answer that the spreadsheet expired.
    foreach (var k in Sessions.Where(x => x.Key == r.Token).Select(x => x.Key).ToList()) Sessions.TryRemove(k, out _);

    // Skipped covers existing products left unchanged: UpdateExisting was off, or the stored or
    // imported product has variants.
    return (null, new { created, variants, stockRows, updated, skipped = groups.Count(g => g.Status == "existe") - updated, failed });
  }

  /// <summary>Modelo de planilha para o usuário baixar e preencher: cabeçalho canônico + exemplos (um com grade).</summary>
  public static string Template()
  {
    // Every header matches a synonym through Norm, so Guess maps all 12 fields. The three Camiseta
    // lines share a reference and name, so they become one product with 3 variants and stock 13.
    var rows = new[]
    {
      "Nome;Referência;Código de barras;Preço de venda;Custo;Grupo;Unidade;Marca;Estoque;Cor;Tamanho;NCM",
      "Caneta esferográfica azul;CAN-01;7891000100103;3,50;1,20;Papelaria;UN;Bic;100;;;",
      "Camiseta básica;CAM-10;;49,90;18,00;Roupas;UN;Malwee;4;Azul;P;",
      "Camiseta básica;CAM-10;;49,90;18,00;Roupas;UN;Malwee;6;Azul;M;",
      "Camiseta básica;CAM-10;;54,90;18,00;Roupas;UN;Malwee;3;Azul;GG;",
    };
    // The BOM and ';' separator match what ReadCsv strips and detects.
    return "\uFEFF" + string.Join("\r\n", rows) + "\r\n";
  }
}
