using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxteNo.Services;

/// <summary>
/// Verificação online da licença. A instalação é cadastrada na mantenedora e
/// conferida periodicamente com um atestado assinado pelo servidor. O sistema não
/// trava em queda de internet: usa o último atestado assinado, limitado por prazos
/// de tolerância.
///
/// Nada aqui roda no construtor — só sob demanda, em thread de fundo, com falha
/// silenciosa. Se o servidor estiver fora do ar, o sistema abre normalmente (com o
/// aviso da carência acabando).
/// </summary>
public class OnlineLicense
{
    /// <summary>Servidor de licenças padrão.</summary>
    public const string DefaultServer = "https://license-server.example/erp/api/ixteno/license";

    /// <summary>Base da API — o endereço do servidor sem o sufixo /license.</summary>
    public static string ApiBase => Server.EndsWith("/license")
        ? Server[..^"/license".Length]
        : Server;

    /// <summary>Chave pública ECDSA P-256 de verificação (SubjectPublicKeyInfo Base64).
    /// A privada está no servidor e nunca sai de lá. Trocar este valor quebra todos os
    /// atestados já emitidos — só trocar por um par novo de propósito.</summary>
    private const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEihwYwKthy1aXKAZ0eJCSeY3C3HlpedF0cK4J/rSE4j33tTOnqXqycNbAYDrwrI3df9mutxub+73PmUnIxbvl+w==";

    // Overrides para teste — apenas fora do Windows, como os outros seams de dev.
    private static string? Dev(string name) => OperatingSystem.IsWindows() ? null : Environment.GetEnvironmentVariable(name);
    private static string Server    => Dev("IXTENO_LICENSE_URL") ?? DefaultServer; // apenas para testes
    private static string PublicKey => Dev("IXTENO_LICENSE_PUBKEY") ?? PublicKeyBase64;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly Database _db;
    private readonly object _gate = new();
    private (DateTime at, LicenseInfo info)? _cache;

    public OnlineLicense(Database db) => _db = db;

    // --- estado -------------------------------------------------------------

    /// <summary>Instalação cadastrada na mantenedora.</summary>
    public bool Registered => !string.IsNullOrEmpty(_db.Get("lic_uuid"));

    /// <summary>Situação da licença, calculada a partir do último atestado verificado.
    /// Síncrono e barato (cacheado por 10 s) — chamado por requisição.</summary>
    public LicenseInfo Info()
    {
        // With the test override, Info() returns a fixed permissive result. Outside Windows this
        // comes from an environment variable; on Windows Dev always gives null.
        if (Dev("IXTENO_LICENSE") == "off")
            return new LicenseInfo(true, "Licença (modo de teste)", "Teste", null, Array.Empty<string>(),
                "ok", false, true, "Licença desligada para testes.",
                null, null, null, null, null, null, null);

        // The cache is checked under the lock, but Compute runs outside it, so two concurrent
        // callers may both compute. That's harmless because the result only depends on stored
        // state.
        lock (_gate)
            if (_cache is { } c && (DateTime.UtcNow - c.at).TotalSeconds < 10)
                return c.info;
        var info = Compute();
        lock (_gate) _cache = (DateTime.UtcNow, info);
        return info;
    }

    private void Invalidate()
    {
        lock (_gate) _cache = null;
    }

    private LicenseInfo Compute()
    {
        var uuid = _db.Get("lic_uuid");
        var payload = _db.Get("lic_payload");
        var sig = _db.Get("lic_sig");

        if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sig))
            return new LicenseInfo(false, "Cadastro pendente", null, null, Array.Empty<string>(),
                "unregistered", true, false,
                "Cadastre esta instalação para começar o período de teste de 7 dias.",
                null, null, null, null, null, null, null);

        var a = Verify(payload, sig, expectLicense: uuid);
        if (a is null)
            return new LicenseInfo(false, "Licença não verificada", null, null, Array.Empty<string>(),
                "invalid", true, false,
                "Os dados da licença não puderam ser verificados. Clique em \"Conferir agora\" com a internet ligada.",
                null, null, null, null, null, null, null);

        // Relógio: o maior entre a referência local gravada e o horário do servidor visto.
        var now = DateTime.UtcNow;
        // The effective clock never goes below the larger of the stored reference and the signed
        // server time. Moving the system clock back therefore can't stretch OfflineUntil. Example:
        // server_time 12:00, local clock 09:00, so now is taken as 12:00.
        var seen = ParseUtc(_db.Get("lic_seen"));
        if (a.ServerTime > seen) seen = a.ServerTime;
        if (seen > now)
            now = seen; // relógio voltou — história nova começa pelo servidor
        else
        {
            // Reads lic_seen again rather than reusing seen, so the gap is measured against the
            // stored reference and excludes the server time from this attestation. The reference
            // is written back at most once a minute, which keeps Info() from writing to the
            // database on every request while now still moves forward.
            var since = now - ParseUtc(_db.Get("lic_seen")); // referência local de antes desta chamada
            if (since.TotalMinutes > 1) _db.Set("lic_seen", Iso(now));
        }

        // This gap is the only thing that decides whether use is allowed. Zero or negative means
        // blocked, whatever the status is. An attestation without offline_until falls back to the
        // current time in Verify, so it comes out blocked at once.
        var leftOff = a.OfflineUntil - now;
        var active = a.Status == "trial" || a.Status == "active";
        var lastError = _db.Get("lic_err");
        var checkedAt = ParseUtc(_db.Get("lic_check_at"));
        // Rounds up, so 0.2 days left shows as 1. A result of zero or less only happens once the
        // expiry is already at or before the effective clock.
        var days = a.ExpiresAt is { } e ? (int?)Math.Ceiling((e - now).TotalDays) : null;

        string lic, msg;
        // Blocked is checked first, so an expired grace outranks every other state. Below it the
        // order is inactive status, then the last network error, then normal trial or active.
        if (leftOff <= TimeSpan.Zero)
        {
            lic = "blocked";
            msg = active
                ? $"Não foi possível conferir a licença há mais de {a.GraceDays} dias. Ligue a internet e clique em \"Conferir agora\"."
                : (a.Message ?? "A licença não está válida.") + " O uso do sistema está bloqueado; você ainda pode fazer e restaurar cópias de segurança.";
        }
        else if (!active)
        {
            lic = "grace";
            msg = $"{a.Message} O sistema continua funcionando por mais {Span(leftOff)}.";
        }
        else if (!string.IsNullOrEmpty(lastError))
        {
            lic = "unverified";
            msg = $"Não foi possível conferir a licença ({lastError}). O sistema continua funcionando por mais {Span(leftOff)}.";
        }
        else
        {
            lic = a.Status == "trial" ? "trial" : "ok";
            msg = a.Status == "trial"
                ? (days is { } d ? (d <= 0 ? "O teste termina hoje." : $"Faltam {d} dia(s) do período de teste.") : "Período de teste.")
                : "Licença ativa.";
        }

        return new LicenseInfo(
            leftOff > TimeSpan.Zero,
            lic == "trial" ? "Período de teste"
                : lic == "grace" ? "Licença com pendência"
                : lic == "blocked" ? "Licença bloqueada"
                : lic == "unverified" ? "Licença não conferida"
                : "Licença ativa",
            a.Customer,
            a.ExpiresAt,
            Array.Empty<string>(),
            lic,
            lic == "blocked",
            true,
            msg,
            a.OfflineUntil,
            a.Kind, a.Status,
            days,
            a.Document,
            checkedAt == DateTime.MinValue ? null : checkedAt,
            string.IsNullOrEmpty(lastError) ? null : lastError);
    }

    // --- rede ---------------------------------------------------------------

    /// <summary>Cadastro inicial. Devolve (ok, erro). Com ok, passa a verificar.</summary>
    public async Task<(bool ok, string? error)> RegisterAsync(RegisterReq r)
    {
        var doc = Docs.Digits(r.Document);
        if (string.IsNullOrWhiteSpace(r.CustomerName)
            || string.IsNullOrWhiteSpace(r.ContactName)
            || string.IsNullOrWhiteSpace(r.Email)
            || string.IsNullOrWhiteSpace(r.Phone))
            return (false, "Preencha nome da empresa, responsável, e-mail e telefone.");
        // Only 11 digits (CPF) or 14 digits (CNPJ) with valid check digits are accepted. Any other
        // length fails.
        if (!(doc.Length == 11 ? Docs.ValidCpf(doc) : doc.Length == 14 && Docs.ValidCnpj(doc)))
            return (false, "CPF ou CNPJ inválido.");

        var hw = await Task.Run(HardwareInfo.Collect);
        var nonce = Nonce();
        var body = new Dictionary<string, object?>
        {
            ["customer_name"] = r.CustomerName.Trim(),
            ["document"] = doc,
            ["contact_name"] = r.ContactName.Trim(),
            ["email"] = r.Email.Trim(),
            ["phone"] = Docs.Digits(r.Phone),
            ["city"] = Clean(r.City),
            ["state"] = Clean(r.State)?.ToUpperInvariant(),
            ["activation_code"] = Clean(r.ActivationCode),
            ["nonce"] = nonce,
            ["app_version"] = Version,
            ["parts"] = hw.Parts,
            ["hw"] = hw.Hw,
        };

        var res = await PostAsync("/register", body, nonce, null);
        if (!res.Ok) return (false, res.Error);

        // Att is non-null whenever Ok is true. The uuid is written before Store so Compute finds
        // all three keys.
        _db.Set("lic_uuid", res.Att!.License);
        Store(res.Payload!, res.Sig!);
        _db.Set("lic_err", "");
        _db.Set("lic_check_at", Iso(DateTime.UtcNow));
        // Dados do cadastro preenchem os dados fiscais ainda vazios.
        if (string.IsNullOrEmpty(_db.Get("fiscal_cnpj"))) _db.Set("fiscal_cnpj", doc);
        if (string.IsNullOrEmpty(_db.Get("fiscal_legal_name"))) _db.Set("fiscal_legal_name", r.CustomerName.Trim());
        _db.Log("licença", "Cadastro concluído: " + res.Att.Status + ".");
        Invalidate();
        return (true, null);
    }

    /// <summary>Reverificação online (também a da conferência em segundo plano). Em
    /// falha de rede, mantém o último atestado válido e apenas registra o motivo.
    /// Resposta inválida conta como falha. A resposta deve ecoar este nonce.</summary>
    public async Task<LicenseInfo> CheckAsync()
    {
        var uuid = _db.Get("lic_uuid");
        if (string.IsNullOrEmpty(uuid)) return Info();
        if (Dev("IXTENO_LICENSE") == "off") return Info();

        // A single network check runs at a time, so the background loop and the "Conferir agora"
        // button can't interleave writes of payload, signature and error.
        await _net.WaitAsync();
        try
        {
            var hw = await Task.Run(HardwareInfo.Collect);
            var nonce = Nonce();
            // Falls back to receipt_doc when fiscal_cnpj is missing or empty. An empty result is sent as
            // null.
            var doc = Docs.Digits(_db.Get("fiscal_cnpj") is { Length: > 0 } cnpj ? cnpj : _db.Get("receipt_doc"));
            var body = new Dictionary<string, object?>
            {
                ["license"] = uuid,
                ["nonce"] = nonce,
                ["document"] = doc.Length > 0 ? doc : null,
                ["app_version"] = Version,
                ["parts"] = hw.Parts,
                ["hw"] = hw.Hw,
            };
            var res = await PostAsync("/check", body, nonce, uuid);
            if (res.Ok)
            {
                Store(res.Payload!, res.Sig!);
                _db.Set("lic_err", "");
                _db.Set("lic_check_at", Iso(DateTime.UtcNow));
            }
            else _db.Set("lic_err", res.Error ?? "falha na conferência");
        }
        finally { _net.Release(); Invalidate(); }
        return Info();
    }

    /// <summary>Pedido de nova vigência (botão "Solicitar renovação"). O servidor
    /// envia o aviso; a confirmação é feita pelo atestado da próxima conferência.</summary>
    public async Task<(bool ok, string? error)> RequestExtensionAsync()
    {
        var uuid = _db.Get("lic_uuid");
        if (string.IsNullOrEmpty(uuid)) return (false, "Cadastre a instalação primeiro.");
        try
        {
            using var resp = await Http.PostAsJsonAsync(Server + "/request-extension", new { license = uuid });
            return resp.IsSuccessStatusCode ? (true, null) : (false, "O servidor não aceitou o pedido. Fale com o suporte.");
        }
        catch { return (false, "Sem conexão com o servidor de licenças."); }
    }

    private readonly SemaphoreSlim _net = new(1, 1);

    /// <summary>Conferência em segundo plano, em thread própria, com falha silenciosa.</summary>
    public void StartBackground()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(8)); // deixa o sistema subir primeiro
            while (true)
            {
                // Exceptions are swallowed so the loop survives any failure. Unregistered installs
                // just wait for the next cycle.
                try { if (Registered) await CheckAsync(); } catch { /* nunca derruba nada */ }
                // Six hours between checks, which is far shorter than a grace period measured in
                // days.
                await Task.Delay(TimeSpan.FromHours(6));
            }
        });
    }

    private record NetResult(bool Ok, string? Error, string? Payload, string? Sig, Attest? Att);

    private async Task<NetResult> PostAsync(string path, object body, string nonce, string? expectLicense)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(Server + path, body);
            var text = await resp.Content.ReadAsStringAsync();
            JsonDocument? doc = null;
            try { doc = JsonDocument.Parse(text); } catch { /* corpo não-JSON */ }
            using (doc)
            {
                // Envelope de sucesso {payload, signature} ou erro com message.
                if (resp.IsSuccessStatusCode && doc?.RootElement is { ValueKind: JsonValueKind.Object } root
                    && root.TryGetProperty("payload", out var pel) && root.TryGetProperty("signature", out var sel))
                {
                    var payload = pel.GetString()!;
                    var sig = sel.GetString()!;
                    // In the register call expectLicense is null, so any license id is accepted
                    // and then stored as lic_uuid. From then on checks are tied to that id.
                    var att = Verify(payload, sig, expectLicense);
                    if (att is null) return new NetResult(false, "resposta do servidor não confere", null, null, null);
                    // Nonce diferente do enviado: resposta reaproveitada (anti-replay).
                    if (!string.Equals(att.Nonce, nonce, StringComparison.Ordinal))
                        return new NetResult(false, "resposta do servidor desatualizada", null, null, null);
                    return new NetResult(true, null, payload, sig, att);
                }
                // Error bodies are read in order: a top-level message, then the first entry of the
                // first non-empty array under errors, then the HTTP status code.
                if (doc?.RootElement is { ValueKind: JsonValueKind.Object } e
                    && e.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                    return new NetResult(false, msg.GetString(), null, null, null);
                if (doc?.RootElement is { ValueKind: JsonValueKind.Object } v
                    && v.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Object)
                    foreach (var prop in errs.EnumerateObject())
                        if (prop.Value.ValueKind == JsonValueKind.Array && prop.Value.GetArrayLength() > 0)
                            return new NetResult(false, prop.Value[0].GetString(), null, null, null);
                return new NetResult(false, $"servidor respondeu {(int)resp.StatusCode}", null, null, null);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return new NetResult(false, "sem conexão com o servidor de licenças", null, null, null);
        }
    }

    private void Store(string payload, string sig)
    {
        _db.Set("lic_payload", payload);
        _db.Set("lic_sig", sig);
        // Referência de relógio ≥ servidor. O horário mora nos bytes assinados — se o
        // banco estiver intacto e o relógio de hoje for anterior a isto, a máquina recuou.
        var att = Verify(payload, sig, null);
        // The signed server time raises the local clock reference but never lowers it. Verify runs
        // here without expectLicense because the payload was already checked by the caller.
        if (att is not null && att.ServerTime > ParseUtc(_db.Get("lic_seen")))
            _db.Set("lic_seen", Iso(att.ServerTime));
    }

    private record Attest(string License, string Nonce, string Status, string? Kind, string? Customer,
        string? Document, DateTime? ExpiresAt, int GraceDays, DateTime ServerTime, DateTime OfflineUntil, string? Message);

    private static Attest? Verify(string payload, string sigB64, string? expectLicense)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // The signature must be a DER ECDSA P-256/SHA-256 over the exact UTF-8 bytes of the
            // stored payload string. That's why the payload is kept verbatim and never rebuilt
            // from parsed JSON.
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(sigB64),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;
            using var doc = JsonDocument.Parse(payload);
            var r = doc.RootElement;
            string S(string k) => r.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";
            string? SN(string k) => r.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            // Dates are read as DateTimeOffset and turned into UTC, whatever offset the server
            // sends. A malformed date throws and Verify returns null, so the whole attestation
            // counts as unverified.
            DateTime? D(string k) => SN(k) is { } s ? DateTimeOffset.Parse(s, System.Globalization.CultureInfo.InvariantCulture).UtcDateTime : null;
            var license = S("license");
            // Checks that the payload belongs to this installation, so a valid signature issued
            // for another license is refused. The comparison ignores case. When expectLicense is
            // null, as in register and Store, no license check is made.
            if (expectLicense is not null && !string.Equals(license, expectLicense, StringComparison.OrdinalIgnoreCase)) return null;

            // If grace_days is missing or not an integer, 5 is used. The value only feeds the
            // blocked message; the actual deadline comes from offline_until.
            var grace = r.TryGetProperty("grace_days", out var gv) && gv.TryGetInt32(out var g) ? g : 5;
            return new Attest(license, S("nonce"), S("status"), SN("kind"), SN("customer"), SN("document"),
                D("expires_at"), grace, D("server_time") ?? DateTime.UtcNow, D("offline_until") ?? DateTime.UtcNow, SN("message"));
        }
        catch { return null; }
    }

    // --- utilitários --------------------------------------------------------

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// 16 random bytes, lowercase hex, 32 characters. A fresh one per request, which the signed
    /// reply must echo back.
    /// </summary>
    private static string Nonce()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Round-trip "o" format, which ParseUtc reads back with RoundtripKind.
    /// </summary>
    private static string Iso(DateTime d) => d.ToUniversalTime().ToString("o");

    /// <summary>
    /// Missing or unparsable values become DateTime.MinValue, which acts as "never" in comparisons.
    /// </summary>
    private static DateTime ParseUtc(string? s)
        => DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : DateTime.MinValue;

    /// <summary>
    /// Rounds up: 1.1 days shows "2 dia(s)" and 90 minutes shows "2 hora(s)". Under one hour it
    /// shows "poucos minutos".
    /// </summary>
    private static string Span(TimeSpan t)
        => t.TotalDays >= 1 ? $"{(int)Math.Ceiling(t.TotalDays)} dia(s)"
        : t.TotalHours >= 1 ? $"{(int)Math.Ceiling(t.TotalHours)} hora(s)"
        : "poucos minutos";

    private static readonly string Version = typeof(OnlineLicense).Assembly.GetName().Version?.ToString(3) ?? "dev";
}
