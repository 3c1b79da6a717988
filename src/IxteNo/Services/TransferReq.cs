/*
 * Request records for a transfer between accounts and for opening a cash day.
 */
namespace IxteNo.Services;

public record TransferReq(long FromId, long ToId, decimal Amount, string Date, string? Note, string? Kind = null);

public record CashOpenReq(long AccountId, string Day, decimal Counted, string? Note, bool Adjust = true);
