/*
 * Positional record carrying a product's identity, pricing, minimum stock, tax codes, and optional
 * variant and package lists.
 */
namespace IxteNo.Services;

/// <summary>
/// Callers may omit the last three arguments, which leaves Variants and Packages null and Active
/// true; record equality compares the arrays by reference.
/// </summary>
public record ProductReq(
    string Code,
    string Reference,
    string Name,
    long? GroupId,
    string Unit,
    string Brand,
    string Barcode,
    decimal? CostPrice,
    decimal SalePrice,
    decimal? MinStock,
    bool HasVariants,
    string Notes,
    string Ncm,
    string Cest,
    string Origin,
    string Cfop,
    string Cst,
    string TaxUnit,
    VariantReq[]? Variants = null,
    bool Active = true,
    PackageReq[]? Packages = null);
