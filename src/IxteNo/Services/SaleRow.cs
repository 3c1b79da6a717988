/*
 * Holds one sale as an immutable positional record, with optional nested item and payment rows.
 */
namespace IxteNo.Services;

/// <summary>
/// Record equality compares the Items and Payments arrays by reference, so rows with equal array
/// contents still differ.
/// </summary>
public record SaleRow(
    long Id,
    long? CustomerId,
    string? Customer,
    string? Status,
    decimal Subtotal,
    decimal Discount,
    decimal Total,
    string? Notes,
    string? CreatedBy,
    string? CreatedAt,
    string? CancelledAt,
    int ItemCount,
    string? Methods,
    SaleItemRow[]? Items,
    SalePayRow[]? Payments);
