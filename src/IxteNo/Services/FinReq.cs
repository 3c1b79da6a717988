/*
 * Immutable records carry entry, payment and account data; defaults give one installment, no note,
 * category or schedule, and an active account.
 */
namespace IxteNo.Services;

public record FinReq(
    long? PersonId, string Description, decimal Amount, string DueDate,
    int Installments = 1, string? Note = null, long? CategoryId = null,
    ParcelReq[]? Schedule = null);

public record PayReq(string PaidAt, decimal? Amount, string? Method, string? Note, long? AccountId = null);

// Contas (carteiras)
public record AccountReq(string Name, string Kind, decimal InitialBalance, string Color, bool Active = true);
/// <summary>
/// Unlike AccountReq, this adds Id and a Balance kept beside InitialBalance.
/// </summary>
public record AccountRow(long Id, string Name, string Kind, decimal InitialBalance, string Color, bool Active, decimal Balance);
