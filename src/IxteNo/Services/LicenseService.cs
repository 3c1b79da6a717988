/*
 * Decides whether the program is licensed. It prefers the online service when that service reports
 * registration, and otherwise falls back to a license file on disk. The file holds a JSON envelope
 * with a payload and a base64 signature. Verify rebuilds the payload in canonical form, checks its
 * ECDSA SHA-256 signature against the embedded public key, and then checks the machine binding and
 * the expiry. MachineId supplies the value compared with the payload's machine field, and Install
 * writes a file only after Verify accepts it.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velopack;

namespace IxteNo.Services;

/// <summary>Diagnóstico completo da licença para o painel (quando expira não basta "inválido").</summary>
public record LicenseInfo(
    bool Valid, string Status, string? Customer, DateTime? Expires, string[] Features,
    string State = "legacy", bool Blocked = false, bool Registered = true, string? Message = null,
    DateTime? OfflineUntil = null, string? Kind = null, string? ServerStatus = null,
    int? DaysLeft = null, string? Document = null,
    DateTime? LastCheck = null, string? LastError = null);

/// <summary>Licenciamento do IxteNo.</summary>
public class LicenseService
{
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkuFisHPtWahg58pq+Wsd0bYkgRZb1ydrGx5biuaXvRpdVAG42WeE9hN/SGp2k6rwfXI2LuIYYLpOJmmRSbWemQ==";

    private OnlineLicense Online { get; }

    public LicenseService(OnlineLicense online) => Online = online;

    /// <summary>
    /// Hashes "ixteno|" plus the Windows MachineGuid with SHA-256, falling back to the machine name
    /// off Windows or when the registry read fails or yields nothing. The first 16 uppercase hex
    /// characters are formatted as four groups, XXXX-XXXX-XXXX-XXXX.
    /// </summary>
    public static string MachineId()
    {
        string raiz;
        try
        {
            raiz = OperatingSystem.IsWindows()
                ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                    ?? Environment.MachineName
                : Environment.MachineName;
        }
        catch { raiz = Environment.MachineName; }
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ixteno|" + raiz))).Substring(0, 16);
        return $"{h[..4]}-{h[4..8]}-{h[8..12]}-{h[12..16]}";
    }

    /// <summary>Estado da licença para o dia a dia: servidor quando registrado e, por reserva,
    /// o arquivo de licença offline.</summary>
    public LicenseInfo Check()
    {
        if (Online.Registered) return Online.Info();
        var file = CheckFile();                            // reserva
        // When the file is not valid, the online state is returned instead, so the file's own
        // failure reason never reaches the caller.
        return file.Valid ? file : Online.Info();
    }

    private LicenseInfo CheckFile()
    {
        if (!File.Exists(AppPaths.License))
            return new LicenseInfo(false, "Sem licença instalada.", null, null, Array.Empty<string>());
        // Any exception from reading or verifying becomes the generic invalid-file result,
        // including malformed JSON, missing required properties or bad base64.
        try { return Verify(File.ReadAllText(AppPaths.License)); }
        catch { return new LicenseInfo(false, "Arquivo de licença inválido.", null, null, Array.Empty<string>()); }
    }

    /// <summary>
    /// Throws on malformed JSON, on a missing payload, signature, customer or expires property, or
    /// on bad base64. Only CheckFile catches these, so Install passes them to its caller.
    /// </summary>
    public LicenseInfo Verify(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var env = doc.RootElement;
        var payloadRaw = env.GetProperty("payload").GetRawText();
        var sig = Convert.FromBase64String(env.GetProperty("signature").GetString()!);

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
        // The signature covers the canonical text of the payload, so key order and whitespace in
        // the file do not affect verification. A mismatch returns before any payload field is
        // read.
        if (!key.VerifyData(Encoding.UTF8.GetBytes(Canonical(env.GetProperty("payload"))), sig, HashAlgorithmName.SHA256))
            return new LicenseInfo(false, "Assinatura da licença não confere.", null, null, Array.Empty<string>());

        var p = env.GetProperty("payload");
        var customer = p.GetProperty("customer").GetString();
        var machine = p.TryGetProperty("machine", out var m) ? m.GetString() : null;
        var expires = DateTime.Parse(p.GetProperty("expires").GetString()!);
        var features = p.TryGetProperty("features", out var f)
            ? f.EnumerateArray().Select(x => x.GetString()!).ToArray() : Array.Empty<string>();

        // A payload without a machine field is accepted on any computer.
        if (machine != null && !string.Equals(machine, MachineId(), StringComparison.OrdinalIgnoreCase))
            return new LicenseInfo(false, "Esta licença é de outro computador.", customer, expires, features);
        // Only dates are compared, so a license expiring on a given day stays valid through that
        // whole day.
        if (expires.Date < DateTime.Today)
            return new LicenseInfo(false, $"Licença vencida em {expires:dd/MM/yyyy}.", customer, expires, features);
        return new LicenseInfo(true, "Licença ativa.", customer, expires, features);
    }

    public LicenseInfo Install(string json)
    {
        // Valida ANTES de gravar — se o arquivo for inválido o sistema mantém a licença atual.
        var info = Verify(json);
        if (info.Valid) File.WriteAllText(AppPaths.License, json);
        return info;
    }

    /// <summary>Serialização canônica: chaves ordenadas recursivamente.</summary>
    public static string Canonical(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",",
            e.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal)
             .Select(x => JsonSerializer.Serialize(x.Name) + ":" + Canonical(x.Value))) + "}",
        JsonValueKind.Array => "[" + string.Join(",", e.EnumerateArray().Select(Canonical)) + "]",
        _ => e.GetRawText(),
    };
}
