/*
 * An immutable positional record holding one product's catalog, pricing, tax and stock fields, its
 * variants, and optionally its last purchase and packages.
 */
namespace IxteNo.Services;

/// <summary>
/// LastPurchase and Packages default to null and may be omitted. Record equality compares the
/// Variants and Packages arrays by reference, not by their contents.
/// </summary>
public record ProductRow(
    long Id,
    string Code,
    string Name,
    long? GroupId,
    string? Group,
    string? Unit,
    string? Brand,
    string? Barcode,
    decimal? CostPrice,
    decimal SalePrice,
    decimal? MinStock,
    bool HasVariants,
    string? Notes,
    string? Ncm,
    string? Cest,
    string? Origin,
    string? Cfop,
    string? Cst,
    string? TaxUnit,
    bool Active,
    int VariantCount,
    decimal? PriceMax,
    string? Reference,
    decimal Stock,
    string? MainPack,
    VariantRow[] Variants,
    LastPurchase? LastPurchase = null,
    PackageRow[]? Packages = null);
