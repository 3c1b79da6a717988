namespace IxteNo.Services;

/// <summary>One reconciliation of an account on a given day.</summary>
public record ClosingRow(
    long Id,
    long AccountId,
    string Account,
    string Day,
    decimal Opening,
    decimal Inflow,
    decimal Outflow,
    decimal Transfers,
    decimal Expected,
    decimal Counted,
    decimal Diff,
    bool Adjusted,
    string? Note,
    string? ClosedBy,
    string? ClosedAt,
    string? ReopenedAt);
