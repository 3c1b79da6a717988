/*
 * Holds a settlement request for several ids, and a summary row for each settled batch.
 */
namespace IxteNo.Services;

/// <summary>
/// AccountId is nullable, so a request may name no account; PaidAt is kept as text.
/// </summary>
public record SettleReq(long[] Ids, decimal Credited, string PaidAt, long? AccountId, string Note);

public record BatchRow(long Id, string At, string PaidAt, string Account,
    decimal Gross, decimal Credited, decimal Fee, string Note,
    string CreatedBy, string UndoneAt, int Count);
