namespace IxteNo.Services
{
    /// <summary>
    /// CStat is nullable while every other status field is a string.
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

    public record NfceEnvReq(
        bool Enabled,
        string Env,
        int Serie,
        string SimUrl,
        string SimFail);

    /// <summary>
    /// Settings as read back, adding ProductionAvailable and DefaultSimUrl, which the change
    /// request cannot set.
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
    /// Outcome of an issue or cancel operation; Doc and Error are both nullable, so callers should
    /// check Ok and each field rather than assume one is set.
    /// </summary>
    public record NfceResult(
        bool Ok,
        NfceDoc? Doc,
        string? Error);

    /// <summary>NFC-e (modelo 65): configuração, emissão, consulta e cancelamento.</summary>
    public class Nfce(Database db, Fiscal fiscal)
    {
    }
}
