/*
 * Immutable records describing a purchase with its supplier, status, totals and nested item rows,
 * plus a flat receipt entry carrying units, note and user.
 */
namespace IxteNo.Services;

public record PurchaseRow(long Id, long SupplierId, string Supplier, string Status,
    string? ExpectedDate, decimal Freight, string? Notes, string CreatedAt,
    decimal Total, int ItemCount, PurchaseItemRow[] Items, string? SupplierRef = null);
/// <summary>
/// Factor defaults to 1 and PackName to null when callers omit them.
/// </summary>
public record PurchaseItemRow(long Id, long ProductId, string Product, string Reference,
    long VariantId, string Variant, decimal Qty, decimal UnitCost, decimal Received,
    decimal Factor = 1m, string? PackName = null);
public record ReceiptRow(string At, string Product, string Variant, decimal Units, string Note, string User);
