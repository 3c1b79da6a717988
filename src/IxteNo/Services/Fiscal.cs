/*
 * Keeps the company's fiscal setup as key/value settings named "fiscal_<key>", checks product
 * fiscal data against it, and fills gaps from the company defaults. Form input goes through
 * Validate, which returns an error message or null along with a cleaned copy, and only that copy
 * should be passed to Save. Get reads the stored values back, turning absent keys into empty
 * strings. CompanyMissing checks the stored company fields, and both Pending and Summary use it:
 * Pending adds the list to its result, and Summary returns nothing until the list is empty.
 * ApplyDefaults writes the stored defaults into active products.
 */
using Microsoft.Data.Sqlite;
using IxteNo.Services;

namespace IxteNo.Services;

/// <summary>
/// Configuração fiscal da empresa e saneamento do cadastro fiscal dos produtos
/// (NCM, CFOP, CST, origem).
/// </summary>

public class Fiscal
{
    private readonly Database db;
    public Fiscal(Database db) { this.db = db; }

    /// <summary>
    /// Save pairs these keys with its value array by position, so both must keep the same order.
    /// </summary>
    private static readonly string[] Keys = { "legal_name", "trade_name", "cnpj", "state_reg", "city_reg",
        "crt", "cnae", "zip", "street", "number", "complement", "district", "city", "city_code", "uf",
        "phone", "email", "def_cfop", "def_cst", "def_origin", "def_tax_unit" };

    // Todas as chaves são gravadas como "fiscal_<chave>".

    private string G(string k) => db.Get("fiscal_" + k) ?? "";

    /// <summary>
    /// A key that was never saved comes back as "" instead of null, which is why the checks below
    /// test for empty strings rather than only null.
    /// </summary>
    public FiscalCfg Get() => new(
        G("legal_name"), G("trade_name"), G("cnpj"), G("state_reg"), G("city_reg"),
        G("crt"), G("cnae"), G("zip"), G("street"), G("number"), G("complement"), G("district"),
        G("city"), G("city_code"), G("uf"), G("phone"), G("email"),
        G("def_cfop"), G("def_cst"), G("def_origin"), G("def_tax_unit"));

    /// <summary>
    /// Blank or whitespace-only input becomes null, so an untouched optional field skips every
    /// length and format check in Validate.
    /// </summary>
    private static string? Clean(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Runs the text through Docs.Digits and then Clean, so a result with nothing left in it is
    /// stored as null.
    /// </summary>
    private static string? Dg(string? s) => Clean(Docs.Digits(s));

    private static readonly string[] Ufs =
        ["AC","AL","AP","AM","BA","CE","DF","ES","GO","MA","MT","MS","MG","PA","PB","PR","PE","PI","RJ","RN","RS","RO","RR","SC","SP","SE","TO"];

    /// <summary>Valida + normaliza a partir do formulário (devolve null se ok).</summary>
    public string? Validate(FiscalCfg r, out FiscalCfg c)
    {
        // Builds a normalized copy with a `with` expression and leaves the caller's record
        // unchanged; the copy is returned through `c` even when a check below fails.
        c = r with
        {
            LegalName = Clean(r.LegalName), TradeName = Clean(r.TradeName),
            Cnpj = Dg(r.Cnpj), StateReg = Clean(r.StateReg)?.ToUpperInvariant(),
            CityReg = Clean(r.CityReg), Crt = Clean(r.Crt), Cnae = Dg(r.Cnae),
            Zip = Dg(r.Zip), Street = Clean(r.Street), Number = Clean(r.Number),
            Complement = Clean(r.Complement), District = Clean(r.District),
            City = Clean(r.City), CityCode = Dg(r.CityCode), Uf = Clean(r.Uf)?.ToUpperInvariant(),
            Phone = Dg(r.Phone), Email = Clean(r.Email)?.ToLowerInvariant(),
            DefCfop = Dg(r.DefCfop), DefCst = Clean(r.DefCst),
            DefOrigin = Clean(r.DefOrigin), DefTaxUnit = Clean(r.DefTaxUnit)?.ToUpperInvariant(),
        };

        // Checks run in order and the first failure returns its message, so the form shows only
        // one error at a time.
        if (c.Cnpj is { } cn && !Docs.ValidCnpj(cn)) return "CNPJ inválido.";
        if (c.Crt is not (null or "1" or "2" or "3" or "4")) return "Regime tributário inválido.";
        // A null field passes, while a present one must be exactly 7 characters long; "123456"
        // fails.
        if (c.Cnae is { Length: not 0 and not 7 }) return "CNAE deve ter 7 dígitos.";
        if (c.Zip is { Length: not 0 and not 8 }) return "CEP deve ter 8 dígitos.";
        if (c.CityCode is { Length: not 0 and not 7 }) return "O código do município (IBGE) deve ter 7 dígitos.";
        if (c.Uf is { } u && !Ufs.Contains(u)) return "UF inválida.";
        // StateReg was already upper-cased, so typing "isento" passes as ISENTO; anything else
        // must be all digits, so "123.456" is rejected because of the dot.
        if (c.StateReg is { } sr && sr != "ISENTO" && !sr.All(char.IsDigit))
            return "Inscrição estadual: só números ou ISENTO.";
        if (c.Email is { } em && (!em.Contains('@') || !em.Contains('.'))) return "E-mail inválido.";
        if (c.DefCfop is { Length: not 0 and not 4 }) return "CFOP padrão deve ter 4 dígitos.";
        // Only a single character from '0' to '8' is accepted, so "9" and "10" are both rejected.
        if (c.DefOrigin is { } o && !(o.Length == 1 && o[0] is >= '0' and <= '8'))
            return "Origem padrão deve ser um número de 0 a 8.";
        return null;
    }

    public void Save(FiscalCfg c)
    {
        var vals = new[] { c.LegalName, c.TradeName, c.Cnpj, c.StateReg, c.CityReg, c.Crt, c.Cnae,
            c.Zip, c.Street, c.Number, c.Complement, c.District, c.City, c.CityCode, c.Uf,
            c.Phone, c.Email, c.DefCfop, c.DefCst, c.DefOrigin, c.DefTaxUnit };
        // A null value is written as "", so clearing a field on the form erases the stored value
        // instead of keeping the old one.
        for (var i = 0; i < Keys.Length; i++) db.Set("fiscal_" + Keys[i], vals[i] ?? "");
        db.Log("sistema", "Dados fiscais da empresa alterados.");
    }

    /// <summary>Campos essenciais da empresa vazios — avisa antes de qualquer
    /// emissão (DANFE/NFC-e precisam disso).</summary>
    public string[] CompanyMissing()
    {
        // Works from the saved configuration, not from unsaved form input.
        var c = Get();
        var m = new List<string>();
        if (string.IsNullOrEmpty(c.LegalName)) m.Add("razão social");
        if (string.IsNullOrEmpty(c.Cnpj)) m.Add("CNPJ");
        if (string.IsNullOrEmpty(c.StateReg)) m.Add("inscrição estadual");
        if (string.IsNullOrEmpty(c.Crt)) m.Add("regime tributário");
        // Any one of these four address fields being empty adds a single "endereço completo"
        // entry.
        if (string.IsNullOrEmpty(c.Zip) || string.IsNullOrEmpty(c.Street) || string.IsNullOrEmpty(c.Number)
         || string.IsNullOrEmpty(c.District)) m.Add("endereço completo");
        if (string.IsNullOrEmpty(c.City) || string.IsNullOrEmpty(c.Uf)) m.Add("cidade e UF");
        if (string.IsNullOrEmpty(c.CityCode)) m.Add("código do município (IBGE)");
        return m.ToArray();
    }

    /// <summary>Saneamento: quantos produtos ativos estão sem dado fiscal, e
    /// quais campos. CFOP, CST e origem só contam como pendentes quando a
    /// empresa não tem padrão definido para eles.</summary>
    public object Pending(int limit = 300)
    {
        var cfg = Get();
        // When the company has a default for CFOP, CST or origin, products missing that field are
        // not counted as pending for it.
        var hasCfop = cfg.DefCfop is { Length: > 0 };
        var hasCst = cfg.DefCst is { Length: > 0 };
        var hasOrig = cfg.DefOrigin is { Length: > 0 };

        // Only active products are read, sorted by name without regard to case.
        var prods = db.Query("SELECT id,name,reference,ncm,cfop,cst,origin FROM products WHERE active=1 ORDER BY name COLLATE NOCASE",
            r => new FiscalPendingRow(r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6), []));

        var rows = new List<FiscalPendingRow>();
        // These counters count per field, so a product missing both NCM and CFOP adds one to each,
        // while `pending` counts products.
        int noNcm = 0, noCfop = 0, noCst = 0, noOrig = 0;
        foreach (var p in prods)
        {
            var miss = new List<string>();
            if (string.IsNullOrEmpty(p.Ncm)) { miss.Add("NCM"); noNcm++; }
            if (!hasCfop && string.IsNullOrEmpty(p.Cfop)) { miss.Add("CFOP"); noCfop++; }
            if (!hasCst && string.IsNullOrEmpty(p.Cst)) { miss.Add("CST/CSOSN"); noCst++; }
            if (!hasOrig && string.IsNullOrEmpty(p.Origin)) { miss.Add("origem"); noOrig++; }
            // Products with nothing missing are left out, and the kept rows are copied with their
            // list of missing fields.
            if (miss.Count > 0) rows.Add(p with { Missing = miss.ToArray() });
        }

        // The counts cover every product, but the rows are cut to `limit`; with 305 pending
        // products and limit 300, 300 rows are returned and `truncated` is true.
        return new
        {
            total = prods.Count,
            pending = rows.Count,
            pendingNcm = noNcm,
            pendingCfop = noCfop,
            pendingCst = noCst,
            pendingOrigin = noOrig,
            rows = rows.Take(limit),
            truncated = rows.Count > limit,
            company = CompanyMissing(),
        };
    }

    /// <summary>Resumo das NFC-e do mês corrente; null enquanto os dados da empresa estão incompletos.</summary>
    public object? Summary()
    {
        // Any missing company field makes the result null.
        if (CompanyMissing().Length > 0) return null;
        // The month comes from the local clock as "yyyy-MM" and is compared with the same strftime
        // format of issued_at.
        var month = DateTime.Now.ToString("yyyy-MM");
        // The aggregate always returns exactly one row, so First is safe; COALESCE makes the total
        // 0 in a month with no authorized notes.
        return db.Query("SELECT COUNT(CASE WHEN status='autorizada' THEN 1 END),COALESCE(SUM(CASE WHEN status='autorizada' THEN total END),0),COUNT(CASE WHEN status='cancelada' THEN 1 END) FROM fiscal_docs WHERE kind='nfce' AND strftime('%Y-%m',issued_at)=$m",
            r => new { configured = true, month, authorized = r.GetInt32(0), total = Convert.ToDecimal(r.GetDouble(1)), cancelled = r.GetInt32(2) }, ("$m", month)).First();
    }

    /// <summary>Aplica os padrões fiscais da empresa em TODOS os produtos ativos
    /// que estão sem aquele dado (não sobrescreve o que já foi preenchido).
    /// Devolve quantos campos foram preenchidos.</summary>
    public int ApplyDefaults()
    {
        var cfg = Get();
        var n = 0;
        // Each UPDATE fills only null or empty fields, and `n` adds up the rows changed by all
        // four, so a product that receives both CFOP and CST counts twice.
        if (cfg.DefCfop is { Length: > 0 })
            n += db.Execute("UPDATE products SET cfop=$v WHERE active=1 AND (cfop IS NULL OR cfop='')",
                ("$v", cfg.DefCfop));
        if (cfg.DefCst is { Length: > 0 })
            n += db.Execute("UPDATE products SET cst=$v WHERE active=1 AND (cst IS NULL OR cst='')",
                ("$v", cfg.DefCst));
        if (cfg.DefOrigin is { Length: > 0 })
            n += db.Execute("UPDATE products SET origin=$v WHERE active=1 AND (origin IS NULL OR origin='')",
                ("$v", cfg.DefOrigin));
        if (cfg.DefTaxUnit is { Length: > 0 })
            n += db.Execute("UPDATE products SET tax_unit=$v WHERE active=1 AND (tax_unit IS NULL OR tax_unit='')",
                ("$v", cfg.DefTaxUnit));
        // The log entry is written even when nothing was filled (n = 0).
        db.Log("sistema", $"Padrões fiscais aplicados aos produtos sem dado ({n} campos preenchidos).");
        return n;
    }
}
