/*
 * Issues and cancels NFC-e documents for completed sales, and keeps their settings and results.
 * Settings live in key/value rows that Config reads and SetConfig validates and writes, and every
 * network operation starts from Config. Emit numbers the document, builds its access key and XML,
 * and posts it through Send. It then stores one fiscal_docs row whatever the answer was. Get, Doc,
 * List and Print read those rows through DocSel and Map, and Cancel posts a cancellation event for
 * an authorized row and then updates that same row.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace IxteNo.Services
{
    /// <summary>
    /// One fiscal_docs row as DocSel reads it; NULL text columns arrive as empty strings, and only
    /// CStat stays nullable.
    /// </summary>
    public record NfceDoc(
        long Id,
        long SaleId,
        string Env,
        int Serie,
        int Number,
        string Chave,
        string Status,
        int? CStat,
        string XMotivo,
        string Protocol,
        string IssuedAt,
        string AuthorizedAt,
        string CancelProtocol,
        string CancelReason,
        string CancelledAt,
        decimal Total,
        string Qr,
        string CreatedBy);

    /// <summary>
    /// Input to SetConfig; Env, SimUrl and SimFail may be null or padded and are normalised there.
    /// </summary>
    public record NfceEnvReq(
        bool Enabled,
        string Env,
        int Serie,
        string SimUrl,
        string SimFail);

    /// <summary>
    /// Output of Config, with defaults filled in; ProductionAvailable is always false.
    /// </summary>
    public record NfceEnv(
        bool Enabled,
        string Env,
        int Serie,
        string SimUrl,
        string SimFail,
        bool ProductionAvailable,
        string DefaultSimUrl);

    /// <summary>
    /// Ok false can still carry a Doc, either the rejected row Emit just stored or the existing row
    /// Cancel refused to change.
    /// </summary>
    public record NfceResult(
        bool Ok,
        NfceDoc? Doc,
        string? Error);

    /// <summary>
    /// NFC-e (modelo 65): configuração, emissão, consulta e cancelamento. O XML vai ao autorizador
    /// em SimUrl (em homologação, o simulador de stubs/); a resposta fica em fiscal_docs. Não há
    /// assinatura com certificado digital, por isso produção fica indisponível.
    /// </summary>
    public class Nfce(Database db, Fiscal fiscal)
    {
        public const string DefaultSimUrl = "http://127.0.0.1:5082/nfce";
        /// <summary>
        /// Every element built here and every element looked up in an answer uses this namespace.
        /// An answer in another namespace yields no cStat, so it parses as 0.
        /// </summary>
        private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nfe";
        /// <summary>
        /// One client shared by all calls; when the 15-second timeout runs out it throws
        /// TaskCanceledException, which Send catches.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>Código IBGE de cada UF (os dois primeiros dígitos da chave de acesso).</summary>
        private static readonly Dictionary<string, string> UfCodes = new()
        {
            ["RO"] = "11", ["AC"] = "12", ["AM"] = "13", ["RR"] = "14", ["PA"] = "15", ["AP"] = "16", ["TO"] = "17",
            ["MA"] = "21", ["PI"] = "22", ["CE"] = "23", ["RN"] = "24", ["PB"] = "25", ["PE"] = "26", ["AL"] = "27",
            ["SE"] = "28", ["BA"] = "29", ["MG"] = "31", ["ES"] = "32", ["RJ"] = "33", ["SP"] = "35", ["PR"] = "41",
            ["SC"] = "42", ["RS"] = "43", ["MS"] = "50", ["MT"] = "51", ["GO"] = "52", ["DF"] = "53",
        };

        /// <summary>Forma de pagamento da venda → tPag da NFC-e.</summary>
        private static string TPag(string method) => method switch
        {
            "dinheiro" => "01", "credito" => "03", "debito" => "04", "prazo" => "05",
            "boleto" => "15", "pix" => "17", "transferencia" => "18", _ => "99",
        };

        /// <summary>
        /// The COALESCEs turn NULL text into '' so Map can call GetString; the column order must
        /// match Map's indexes 0–17.
        /// </summary>
        private const string DocSel = "SELECT id,sale_id,env,serie,number,COALESCE(chave,''),status,cstat,COALESCE(xmotivo,''),COALESCE(protocol,''),issued_at,COALESCE(authorized_at,''),COALESCE(cancel_protocol,''),COALESCE(cancel_reason,''),COALESCE(cancelled_at,''),total,COALESCE(qr,''),COALESCE(created_by,'') FROM fiscal_docs";

        /// <summary>
        /// total is read as REAL and converted through double to decimal; index 7 (cstat) is the
        /// only nullable column.
        /// </summary>
        private static NfceDoc Map(SqliteDataReader r) => new(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetInt32(3), r.GetInt32(4),
            r.GetString(5), r.GetString(6), r.IsDBNull(7) ? null : r.GetInt32(7), r.GetString(8), r.GetString(9), r.GetString(10),
            r.GetString(11), r.GetString(12), r.GetString(13), r.GetString(14), Convert.ToDecimal(r.GetDouble(15)), r.GetString(16), r.GetString(17));

        // ---------- configuração ----------

        public NfceEnv Config() => new(
            db.Get("nfce_enabled") == "1",
            db.Get("nfce_env") is { Length: > 0 } env ? env : "homologacao",
            int.TryParse(db.Get("nfce_serie"), out var serie) ? serie : 1,
            db.Get("nfce_sim_url") is { Length: > 0 } url ? url : DefaultSimUrl,
            db.Get("nfce_sim_fail") ?? "",
            false,
            DefaultSimUrl);

        /// <summary>Valida e grava a configuração. null = ok; senão a mensagem.</summary>
        public string? SetConfig(NfceEnvReq r)
        {
            // The environment is trimmed and lower-cased, so " Homologacao " is accepted. The
            // checks run before any write, so an invalid request leaves every stored setting as it
            // was.
            var env = (r.Env ?? "").Trim().ToLowerInvariant();
            if (env == "producao") return "Produção indisponível: o programa não assina a NFC-e com certificado digital. Use homologação.";
            if (env != "homologacao") return "Ambiente inválido.";
            // The series goes into the access key as three digits (D3), so 1000 would make the key
            // one digit too long.
            if (r.Serie is < 1 or > 999) return "A série deve ficar entre 1 e 999.";
            // A blank URL falls back to the default; any other value must be an absolute http or
            // https URI.
            var url = string.IsNullOrWhiteSpace(r.SimUrl) ? DefaultSimUrl : r.SimUrl.Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) return "Endereço do autorizador inválido.";
            var fail = (r.SimFail ?? "").Trim();
            // The simulated rejection is either empty or exactly three ASCII digits, such as
            // "204".
            if (fail.Length > 0 && !(fail.Length == 3 && fail.All(char.IsAsciiDigit))) return "A rejeição simulada deve ser um código de 3 dígitos (ou vazia).";
            db.Set("nfce_enabled", r.Enabled ? "1" : "0");
            db.Set("nfce_env", env);
            db.Set("nfce_serie", r.Serie.ToString());
            db.Set("nfce_sim_url", url);
            db.Set("nfce_sim_fail", fail);
            db.Log("fiscal", $"Configuração da NFC-e alterada ({(r.Enabled ? "ligada" : "desligada")}, série {r.Serie}).");
            return null;
        }

        /// <summary>Consulta o status do serviço no autorizador.</summary>
        public async Task<object> Ping()
        {
            // The cUF comes from the company UF; a UF that is not in UfCodes sends an empty cUF
            // rather than throwing.
            var cfg = Config();
            var req = new XElement(Ns + "consStatServ", new XAttribute("versao", "4.00"),
                new XElement(Ns + "tpAmb", TpAmb(cfg)), new XElement(Ns + "cUF", UfCodes.GetValueOrDefault(fiscal.Get().Uf, "")), new XElement(Ns + "xServ", "STATUS"));
            var (ans, err) = await Send(cfg, req);
            if (ans is null) return new { ok = false, error = err };
            var cStat = ans.Descendants(Ns + "cStat").FirstOrDefault()?.Value;
            // ok is true only when the first cStat in the answer is "107"; any other answer is
            // returned with its code and reason.
            return new { ok = cStat == "107", cStat, xMotivo = ans.Descendants(Ns + "xMotivo").FirstOrDefault()?.Value };
        }

        /// <summary>
        /// Only the stored "producao" value maps to "1"; any other value maps to "2".
        /// </summary>
        private static string TpAmb(NfceEnv cfg) => cfg.Env == "producao" ? "1" : "2";

        /// <summary>Envia a mensagem ao autorizador. (resposta, null) ou (null, erro).</summary>
        private static async Task<(XElement? Answer, string? Error)> Send(NfceEnv cfg, XElement message)
        {
            try
            {
                // The message goes out unformatted, as UTF-8 with an application/xml content type.
                using var req = new HttpRequestMessage(HttpMethod.Post, cfg.SimUrl)
                {
                    Content = new StringContent(message.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/xml"),
                };
                // A rejeição simulada da configuração vai junto em cada pedido ao simulador.
                if (cfg.SimFail.Length > 0) req.Headers.Add("X-Sim-Fail", cfg.SimFail);
                // The answer body is read and parsed only on a 2xx status; other statuses return
                // their numeric code as the error.
                using var resp = await Http.SendAsync(req);
                var text = await resp.Content.ReadAsStringAsync();
                return resp.IsSuccessStatusCode ? (XElement.Parse(text), null) : (null, $"O autorizador respondeu {(int)resp.StatusCode}.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException)
            {
                // Network failures, the timeout and unparseable XML all become this one error, so
                // callers only check whether Answer is null.
                return (null, "Sem resposta do autorizador da NFC-e (" + cfg.SimUrl + ").");
            }
        }

        // ---------- consulta ----------

        /// <summary>O documento de uma venda: o autorizado (ou cancelado), senão o último enviado.</summary>
        public NfceDoc? Get(long saleId) => db.Query(DocSel + " WHERE sale_id=$s ORDER BY status IN ('autorizada','cancelada') DESC, id DESC LIMIT 1", Map, ("$s", saleId)).FirstOrDefault();

        /// <summary>
        /// Null when no row has this id.
        /// </summary>
        public NfceDoc? Doc(long id) => db.Query(DocSel + " WHERE id=$i", Map, ("$i", id)).FirstOrDefault();

        /// <summary>Os últimos documentos; o filtro é uma situação (autorizada, rejeitada, cancelada) ou nada.</summary>
        public List<NfceDoc> List(string? filter, int? limit)
        {
            // Any filter outside the three listed statuses, null included, lists every row. The
            // limit defaults to 100 and is clamped to the range 1–500.
            var status = filter is "autorizada" or "rejeitada" or "cancelada" ? filter : null;
            return db.Query(DocSel + (status is null ? "" : " WHERE status=$st") + " ORDER BY id DESC LIMIT $l", Map,
                ("$st", status), ("$l", Math.Clamp(limit ?? 100, 1, 500)));
        }

        /// <summary>Dados para imprimir o DANFE NFC-e: o documento e o XML gravado.</summary>
        public object? Print(long id) => Doc(id) is { } d ? new { doc = d, xml = d.Xml(db) } : null;

        // ---------- emissão ----------

        /// <summary>Dígito verificador da chave de acesso (módulo 11, pesos 2 a 9 da direita para a esquerda).</summary>
        public static int CheckDigit(string key43)
        {
            // Weights cycle 2,3,…,9,2,… from the rightmost digit. For "1234" this gives
            // 4·2+3·3+2·4+1·5=30, and 30 % 11 = 8, so the digit is 11−8=3.
            int sum = 0, w = 2;
            for (int i = key43.Length - 1; i >= 0; i--) { sum += (key43[i] - '0') * w; w = w == 9 ? 2 : w + 1; }
            var r = sum % 11;
            // Remainders 0 and 1 give digit 0, so the result is always a single digit.
            return r < 2 ? 0 : 11 - r;
        }

        public async Task<NfceResult> Emit(long saleId, string user)
        {
            // The checks run in this order: enabled, company data complete, sale exists, sale
            // concluded, no authorized NFC-e yet.
            var cfg = Config();
            if (!cfg.Enabled) return new(false, null, "A NFC-e está desligada. Ligue em Configurações → NFC-e.");
            var missing = fiscal.CompanyMissing();
            if (missing.Length > 0) return new(false, null, "Complete os dados fiscais da empresa antes de emitir: " + string.Join(", ", missing) + ".");
            var sale = db.Query("SELECT status,subtotal,discount,total,created_at FROM sales WHERE id=$i",
                r => (Status: r.GetString(0), Subtotal: M(r, 1), Discount: M(r, 2), Total: M(r, 3), At: r.GetString(4)), ("$i", saleId)).FirstOrDefault();
            // FirstOrDefault on a missing sale returns a default tuple whose strings are null, so
            // a null Status means no row.
            if (sale.Status is null) return new(false, null, "Venda não encontrada.");
            if (sale.Status != "concluida") return new(false, null, "Só dá para emitir NFC-e de uma venda concluída.");
            // Only an authorized document blocks this step; a rejected or cancelled one lets the
            // sale be sent again.
            if (db.Query("SELECT 1 FROM fiscal_docs WHERE sale_id=$i AND status='autorizada'", _ => 1, ("$i", saleId)).Count > 0)
                return new(false, null, "Esta venda já tem NFC-e autorizada.");

            var company = fiscal.Get();
            // Numbering is per environment and series, and rejected rows are left out. With 1 and
            // 2 authorized and 3 rejected, the next number is 3 again.
            var number = db.Query("SELECT COALESCE(MAX(number),0)+1 FROM fiscal_docs WHERE env=$e AND kind='nfce' AND serie=$s AND status<>'rejeitada'",
                r => r.GetInt32(0), ("$e", cfg.Env), ("$s", cfg.Serie)).First();
            var now = DateTime.Now;
            // The upper bound is exclusive, so cNF always has exactly eight digits.
            var cnf = RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString();
            // The pieces are UF code (2), yyMM (4), CNPJ, model 65, series (3), number (9),
            // emission type 1 and cNF (8). With a 14-digit CNPJ that adds up to 43. A UF that is
            // not a key of UfCodes throws KeyNotFoundException here.
            var key43 = UfCodes[company.Uf] + now.ToString("yyMM") + company.Cnpj + "65" + cfg.Serie.ToString("D3") + number.ToString("D9") + "1" + cnf;
            var chave = key43 + CheckDigit(key43);
            var qr = $"{cfg.SimUrl}/qrcode?p={chave}|2|{TpAmb(cfg)}";
            // The emission time used here is the same one whose yyMM went into the key, so dhEmi
            // and the key agree.
            var nfe = Xml(saleId, sale.Discount, sale.Total, company, cfg, chave, number, cnf, now, qr);

            var lote = new XElement(Ns + "enviNFe", new XAttribute("versao", "4.00"),
                new XElement(Ns + "idLote", now.ToString("yyMMddHHmmss")), new XElement(Ns + "indSinc", "1"), nfe);
            var (ans, err) = await Send(cfg, lote);
            if (ans is null) return new(false, null, err);
            // The status is read from protNFe when the answer has one, and from the whole answer
            // otherwise.
            var prot = ans.Descendants(Ns + "protNFe").FirstOrDefault();
            var info = prot ?? ans;
            // A missing or non-numeric cStat leaves 0, which counts as a rejection.
            int.TryParse(info.Descendants(Ns + "cStat").FirstOrDefault()?.Value, out var cStat);
            var xMotivo = info.Descendants(Ns + "xMotivo").FirstOrDefault()?.Value ?? "";
            var nProt = info.Descendants(Ns + "nProt").FirstOrDefault()?.Value;
            var ok = cStat is 100 or 150;
            // Autorizada: guarda o nfeProc (NF-e + protocolo), o XML que vale como documento.
            var xml = ok ? new XElement(Ns + "nfeProc", new XAttribute("versao", "4.00"), nfe, prot) : nfe;
            // A row is stored for rejections too, with status 'rejeitada' and no protocol or
            // authorized_at; the numbering query skips those rows.
            db.Execute("INSERT INTO fiscal_docs(sale_id,kind,env,serie,number,chave,status,cstat,xmotivo,protocol,xml,qr,total,authorized_at,created_by) VALUES($s,'nfce',$e,$se,$n,$c,$st,$cs,$x,$p,$xml,$qr,$t,$at,$u)",
                ("$s", saleId), ("$e", cfg.Env), ("$se", cfg.Serie), ("$n", number), ("$c", chave), ("$st", ok ? "autorizada" : "rejeitada"),
                ("$cs", cStat), ("$x", xMotivo), ("$p", ok ? nProt : null), ("$xml", xml.ToString(SaveOptions.DisableFormatting)), ("$qr", qr),
                ("$t", (double)sale.Total), ("$at", ok ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : null), ("$u", user));
            // Reads the rowid of the insert just made, so the caller gets the stored document
            // back.
            var id = db.Query("SELECT last_insert_rowid()", r => r.GetInt64(0)).First();
            db.Log("fiscal", ok ? $"NFC-e nº {number} (série {cfg.Serie}) autorizada para a venda nº {saleId}." : $"NFC-e da venda nº {saleId} rejeitada: {cStat} {xMotivo}");
            // On rejection Ok is false but Doc still holds the new rejected row.
            return new(ok, Doc(id), ok ? null : $"Rejeição {cStat}: {xMotivo}");
        }

        /// <summary>
        /// Money and quantity columns are REAL, read as double and converted to decimal.
        /// </summary>
        private static decimal M(SqliteDataReader r, int i) => Convert.ToDecimal(r.GetDouble(i));
        /// <summary>
        /// Invariant culture with two decimals, so 12.5 is written as "12.50" with a dot in any
        /// locale.
        /// </summary>
        private static string V(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>O XML da NFC-e a partir da venda, seus itens e pagamentos, o cadastro fiscal dos produtos e o da empresa.</summary>
        private XElement Xml(long saleId, decimal discount, decimal total, FiscalCfg co, NfceEnv cfg, string chave, int number, string cnf, DateTime now, string qr)
        {
            // A product with a NULL unit falls back to "UN"; items keep their insertion order,
            // which sets nItem.
            var items = db.Query("SELECT p.code,p.name,COALESCE(p.ncm,''),COALESCE(p.cfop,''),COALESCE(p.cst,''),COALESCE(p.origin,''),COALESCE(p.tax_unit,''),i.qty,i.unit_price,p.unit,i.factor FROM sale_items i JOIN products p ON p.id=i.product_id WHERE i.sale_id=$s ORDER BY i.id",
                r => (Code: r.GetString(0), Name: r.GetString(1), Ncm: r.GetString(2), Cfop: r.GetString(3), Cst: r.GetString(4), Origin: r.GetString(5), TaxUnit: r.GetString(6), Qty: M(r, 7), Price: M(r, 8), Unit: r.IsDBNull(9) ? "UN" : r.GetString(9), Factor: M(r, 10)), ("$s", saleId));
            var pays = db.Query("SELECT method,amount FROM sale_payments WHERE sale_id=$s ORDER BY id", r => (Method: r.GetString(0), Amount: M(r, 1)), ("$s", saleId));
            // CRT 1, 2 or 4 selects the ICMSSN/CSOSN group and a default code of "102"; any other
            // CRT uses ICMS/CST with a default of "00".
            var simples = co.Crt is "1" or "2" or "4";
            // gross sums the item values after each is rounded to cents, the same way vProd is
            // computed below.
            var gross = items.Sum(i => Math.Round(i.Qty * i.Price, 2));
            decimal given = 0, running = 0;
            var det = items.Select((it, n) =>
            {
                var vProd = Math.Round(it.Qty * it.Price, 2);
                // O desconto da venda é rateado pelo total acumulado dos itens: nenhuma parte fica negativa e a soma fecha.
                running += vProd;
                // Each item gets the rounded share of the discount up to and including itself,
                // minus what earlier items already got. With a discount of 1.00 over three items
                // of 3.00, the shares are 0.33, then 0.67−0.33=0.34, then 1.00−0.67=0.33, which
                // sums to 1.00. If gross is 0, no item gets a discount.
                var vDesc = gross > 0 ? Math.Round(discount * running / gross, 2) - given : 0;
                given += vDesc;
                // Linha de embalagem: quantidade e valor unitário na unidade do produto.
                var qty = (it.Qty * it.Factor).ToString("0.0000", CultureInfo.InvariantCulture);
                // With a factor of 12, a row of 2 packs at 30.00 becomes qCom 24.0000 and vUnCom
                // 2.50. The line value vProd stays at 60.00.
                var unitPrice = (it.Price / it.Factor).ToString("0.00########", CultureInfo.InvariantCulture);
                // CST, origin, unit and CFOP each fall back from the product to the company
                // default, then to a fixed value.
                var cst = it.Cst.Length > 0 ? it.Cst : co.DefCst.Length > 0 ? co.DefCst : simples ? "102" : "00";
                var orig = it.Origin.Length > 0 ? it.Origin : co.DefOrigin.Length > 0 ? co.DefOrigin : "0";
                var unit = it.TaxUnit.Length > 0 ? it.TaxUnit : co.DefTaxUnit.Length > 0 ? co.DefTaxUnit : it.Unit;
                return new XElement(Ns + "det", new XAttribute("nItem", n + 1),
                    new XElement(Ns + "prod",
                        new XElement(Ns + "cProd", it.Code), new XElement(Ns + "cEAN", "SEM GTIN"), new XElement(Ns + "xProd", it.Name),
                        new XElement(Ns + "NCM", it.Ncm.Length > 0 ? it.Ncm : "00000000"),
                        new XElement(Ns + "CFOP", it.Cfop.Length > 0 ? it.Cfop : co.DefCfop.Length > 0 ? co.DefCfop : "5102"),
                        new XElement(Ns + "uCom", unit), new XElement(Ns + "qCom", qty),
                        new XElement(Ns + "vUnCom", unitPrice), new XElement(Ns + "vProd", V(vProd)),
                        new XElement(Ns + "cEANTrib", "SEM GTIN"), new XElement(Ns + "uTrib", unit), new XElement(Ns + "qTrib", qty),
                        new XElement(Ns + "vUnTrib", unitPrice),
                        vDesc > 0 ? new XElement(Ns + "vDesc", V(vDesc)) : null, new XElement(Ns + "indTot", "1")),
                    new XElement(Ns + "imposto",
                        new XElement(Ns + "ICMS", simples
                            ? new XElement(Ns + "ICMSSN" + cst, new XElement(Ns + "orig", orig), new XElement(Ns + "CSOSN", cst))
                            : new XElement(Ns + "ICMS" + cst, new XElement(Ns + "orig", orig), new XElement(Ns + "CST", cst))),
                        new XElement(Ns + "PIS", new XElement(Ns + "PISNT", new XElement(Ns + "CST", "07"))),
                        new XElement(Ns + "COFINS", new XElement(Ns + "COFINSNT", new XElement(Ns + "CST", "07")))));
            }).ToList();

            // cUF and cDV are sliced from the key itself, so they always match it. The totals use
            // gross, the sale's stored discount and the sale's stored total, with no
            // recomputation.
            return new XElement(Ns + "NFe",
                new XElement(Ns + "infNFe", new XAttribute("versao", "4.00"), new XAttribute("Id", "NFe" + chave),
                    new XElement(Ns + "ide",
                        new XElement(Ns + "cUF", chave[..2]), new XElement(Ns + "cNF", cnf), new XElement(Ns + "natOp", "VENDA"),
                        new XElement(Ns + "mod", "65"), new XElement(Ns + "serie", cfg.Serie), new XElement(Ns + "nNF", number),
                        new XElement(Ns + "dhEmi", now.ToString("yyyy-MM-ddTHH:mm:sszzz")), new XElement(Ns + "tpNF", "1"), new XElement(Ns + "idDest", "1"),
                        new XElement(Ns + "cMunFG", co.CityCode), new XElement(Ns + "tpImp", "4"), new XElement(Ns + "tpEmis", "1"),
                        new XElement(Ns + "cDV", chave[^1..]), new XElement(Ns + "tpAmb", TpAmb(cfg)), new XElement(Ns + "finNFe", "1"),
                        new XElement(Ns + "indFinal", "1"), new XElement(Ns + "indPres", "1"), new XElement(Ns + "procEmi", "0"), new XElement(Ns + "verProc", "IxteNo")),
                    new XElement(Ns + "emit",
                        new XElement(Ns + "CNPJ", co.Cnpj), new XElement(Ns + "xNome", co.LegalName),
                        co.TradeName.Length > 0 ? new XElement(Ns + "xFant", co.TradeName) : null,
                        new XElement(Ns + "enderEmit",
                            new XElement(Ns + "xLgr", co.Street), new XElement(Ns + "nro", co.Number), new XElement(Ns + "xBairro", co.District),
                            new XElement(Ns + "cMun", co.CityCode), new XElement(Ns + "xMun", co.City), new XElement(Ns + "UF", co.Uf), new XElement(Ns + "CEP", co.Zip)),
                        new XElement(Ns + "IE", co.StateReg), new XElement(Ns + "CRT", co.Crt)),
                    det,
                    new XElement(Ns + "total", new XElement(Ns + "ICMSTot",
                        new XElement(Ns + "vProd", V(gross)), new XElement(Ns + "vDesc", V(discount)), new XElement(Ns + "vNF", V(total)))),
                    new XElement(Ns + "transp", new XElement(Ns + "modFrete", "9")),
                    new XElement(Ns + "pag", pays.Select(p => new XElement(Ns + "detPag", new XElement(Ns + "tPag", TPag(p.Method)), new XElement(Ns + "vPag", V(p.Amount)))))),
                new XElement(Ns + "infNFeSupl", new XElement(Ns + "qrCode", qr), new XElement(Ns + "urlChave", cfg.SimUrl + "/consulta")));
        }

        // ---------- cancelamento ----------

        /// <summary>Cancela uma NFC-e autorizada pelo evento 110111 no autorizador.</summary>
        public async Task<NfceResult> Cancel(long id, string reason)
        {
            var d = Doc(id);
            if (d is null) return new(false, null, "Documento não encontrado.");
            // Rejected and already-cancelled documents are refused, and the current document is
            // returned with the error.
            if (d.Status != "autorizada") return new(false, d, "Só uma NFC-e autorizada pode ser cancelada.");
            reason = (reason ?? "").Trim();
            // The reason is trimmed first, so it must be 15–255 characters of real text.
            if (reason.Length is < 15 or > 255) return new(false, d, "Descreva o motivo do cancelamento (de 15 a 255 caracteres).");
            var cfg = Config();
            var company = fiscal.Get();
            var now = DateTime.Now;
            // The event Id is "ID110111" plus the 44-digit key plus the sequence "01", which
            // matches nSeqEvento 1, so each document gets only one cancellation attempt of this
            // shape.
            var ev = new XElement(Ns + "envEvento", new XAttribute("versao", "1.00"), new XElement(Ns + "idLote", now.ToString("yyMMddHHmmss")),
                new XElement(Ns + "evento", new XAttribute("versao", "1.00"),
                    new XElement(Ns + "infEvento", new XAttribute("Id", "ID110111" + d.Chave + "01"),
                        new XElement(Ns + "cOrgao", d.Chave[..2]), new XElement(Ns + "tpAmb", d.Env == "producao" ? "1" : "2"), new XElement(Ns + "CNPJ", company.Cnpj),
                        new XElement(Ns + "chNFe", d.Chave), new XElement(Ns + "dhEvento", now.ToString("yyyy-MM-ddTHH:mm:sszzz")),
                        new XElement(Ns + "tpEvento", "110111"), new XElement(Ns + "nSeqEvento", "1"), new XElement(Ns + "verEvento", "1.00"),
                        new XElement(Ns + "detEvento", new XAttribute("versao", "1.00"), new XElement(Ns + "descEvento", "Cancelamento"),
                            new XElement(Ns + "nProt", d.Protocol), new XElement(Ns + "xJust", reason)))));
            var (ans, err) = await Send(cfg, ev);
            if (ans is null) return new(false, d, err);
            // The status is read from retEvento when present, and otherwise from the whole answer;
            // a missing cStat becomes 0 and is rejected.
            var info = ans.Descendants(Ns + "retEvento").FirstOrDefault() ?? ans;
            int.TryParse(info.Descendants(Ns + "cStat").FirstOrDefault()?.Value, out var cStat);
            var xMotivo = info.Descendants(Ns + "xMotivo").FirstOrDefault()?.Value ?? "";
            // Only cStat 135 or 155 changes the row; any other code leaves it authorized.
            if (cStat is not (135 or 155)) return new(false, d, $"Cancelamento rejeitado {cStat}: {xMotivo}");
            // cancelled_at uses SQLite's local clock, and cancel_protocol is NULL if the answer
            // had no nProt.
            db.Execute("UPDATE fiscal_docs SET status='cancelada',cancel_protocol=$p,cancel_reason=$r,cancelled_at=datetime('now','localtime') WHERE id=$i",
                ("$p", info.Descendants(Ns + "nProt").FirstOrDefault()?.Value), ("$r", reason), ("$i", id));
            db.Log("fiscal", $"NFC-e nº {d.Number} (série {d.Serie}) cancelada: {reason}");
            return new(true, Doc(id), null);
        }
    }
}
