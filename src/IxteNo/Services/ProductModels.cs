/*
 * Positional records describing product variants, packaging units and a last purchase, each with
 * value equality and immutable properties.
 */
namespace IxteNo.Services;

public record VariantRow(
    long Id, string Color, string Size,
    string? Barcode, decimal? SalePrice, bool Active,
    decimal Stock = 0m);

/// <summary>
/// Unlike VariantRow, Id is nullable and there is no Stock; Active defaults to true when omitted.
/// </summary>
public record VariantReq(
    long? Id, string Color, string Size,
    string? Barcode, decimal? SalePrice, bool Active = true);

public record PackageRow(
    long Id, string Name, decimal Factor,
    string? Barcode, decimal? SalePrice, bool Active);

public record PackageReq(
    long? Id, string Name, decimal Factor,
    string? Barcode, decimal? SalePrice, bool Active = true);

public record LastPurchase(decimal Cost, string At, long OrderId);
