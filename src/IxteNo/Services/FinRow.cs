/*
 * Plain immutable records that carry finance rows, category create or update requests, category
 * rows and a request that names one category by its Id.
 */
namespace IxteNo.Services;

/// <summary>
/// Dates are held as strings, and the trailing parameters default to null, so callers can leave
/// them out.
/// </summary>
public record FinRow(long Id, string Kind, long? PersonId, string Person,
    string Description, decimal Amount, string DueDate, string Status,
    string? PaidAt, decimal? PaidAmount, string? Method, string? Note, string? RefType, long? RefId,
    int InstNo, int InstTotal,
    long? AccountId = null, string? Account = null,
    long? MachineId = null, string? Machine = null,
    decimal? FeeEstimate = null, string? CardKind = null,
    long? BatchId = null, long? CategoryId = null, string? Category = null);

/// <summary>
/// Active defaults to true when a caller omits it.
/// </summary>
public record CategoryReq(string Name, string Kind, bool Active = true);
public record CategoryRow(long Id, string Name, string Kind, string Sys, bool Active, int Uses);

public record CatSetReq(long CategoryId);
