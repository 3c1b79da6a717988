/*
 * Carries one requested sale line: product, optional variant/package, quantity, price.
 */
namespace IxteNo.Services;

public record SaleItemReq(long ProductId, long? VariantId, long? PackageId, decimal Qty, decimal UnitPrice);
