namespace IxteNo.Services;

/// <summary>Corpo de uma proforma/orçamento: uma linha por item.</summary>
public record DraftReq(string Kind, long? CustomerId, decimal Discount, string Notes, string ValidUntil, string Label, DraftItem[] Items);
/// <summary>
/// VariantId and PackageId are optional; the text fields hold the names shown on the draft.
/// </summary>
public record DraftItem(long ProductId, long? VariantId, long? PackageId, decimal Qty, decimal UnitPrice, string Product, string Variant, string Reference, string PackName);
