/*
 * Immutable records carry a sale request, with its items and payments, and the item and payment
 * rows of a sale. Each record gets value equality and a positional constructor.
 */
namespace IxteNo.Services;

/// <summary>
/// Installments defaults to 1, and FirstDue, MachineId and MethodId default to null, so a caller
/// may pass only the method, amount and account.
/// </summary>
public record SalePayReq(
    string Method,
    decimal Amount,
    long? AccountId,
    int Installments = 1,
    string? FirstDue = null,
    long? MachineId = null,
    long? MethodId = null);

public record SaleReq(
    long? CustomerId,
    decimal Discount,
    string Notes,
    SaleItemReq[] Items,
    SalePayReq[] Payments,
    long? DraftId = null,
    string? Seller = null);

public record SaleItemRow(
    long ProductId,
    string Product,
    string? Reference,
    long VariantId,
    string Variant,
    string? PackName,
    decimal Factor,
    decimal Qty,
    decimal UnitPrice,
    decimal Total);

public record SalePayRow(
    string Method,
    decimal Amount,
    string? Account,
    int Installments,
    string? FirstDue,
    string? Machine = null,
    string? MethodName = null);
