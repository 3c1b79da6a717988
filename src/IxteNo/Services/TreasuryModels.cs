namespace IxteNo.Services;

/// <summary>Abertura / conferência do caixa de um dia para uma conta.</summary>
public record OpeningRow(
    long Id, long AccountId, string Account, string Day,
    decimal Expected, decimal Counted, decimal Diff,
    bool Adjusted, string Note, string OpenedBy, string OpenedAt);

/// <summary>Transferência entre contas.</summary>
public record TransferRow(
    long Id, long FromId, string From, long ToId, string To,
    decimal Amount, string Date, string Note, string User, bool Undone,
    string Kind = "transferencia");

/// <summary>
/// Request to close one account's count for a day. Adjust defaults to true, so callers that leave
/// it out ask for the count to be adjusted.
/// </summary>
public record CloseReq(long AccountId, string Day, decimal Counted, string Note,
                       bool Adjust = true);
