namespace IxteNo.Services;

/// <summary>
/// One suggested-purchase row: the item, its stock position and consumption, the
/// suggested quantity and cost, and the supplier it would be ordered from.
/// </summary>
public record SugRow(
    long Id,
    string Name,
    string Reference,
    string Unit,
    decimal Balance,
    decimal OnOrder,
    decimal Min,
    decimal Daily,
    decimal? DaysLeft,
    decimal Suggested,
    decimal Cost,
    long? SupplierId,
    string Supplier,
    string Reason,
    bool HasVariants);
