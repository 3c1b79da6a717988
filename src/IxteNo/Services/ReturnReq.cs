using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

/// <summary>
/// Zurückzugebende Position einer bestehenden Rechnung.</summary>
/// <param name="SaleItemId">ID der SaleItem-Zeile.</param>
/// <param name="Qty">Zurückgegebene Menge.</param>
public record ReturnItemReq(long SaleItemId, decimal Qty);

/// <summary>
/// Rückgabe-Auftrag.</summary>
/// <param name="Items">Zurückgegebene Positionen.</param>
/// <param name="Reason">Rückgabegrund.</param>
/// <param name="Mode">Erstattungsart.</param>
/// <param name="MethodId">Zahlungsart-ID oder null.</param>
public record ReturnReq(ReturnItemReq[] Items, string Reason, string Mode, long? MethodId);

/// <summary>
/// Eine Retour-Positionszeile für die Anzeige.</summary>
public record ReturnLine(long SaleItemId, string Product, string Variant, string PackName,
    decimal Sold, decimal Returned, decimal Remaining, decimal UnitPrice, decimal UnitRefund);
