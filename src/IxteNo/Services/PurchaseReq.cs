/*
 * Plain records carrying purchase requests (supplier, freight, item lines) and receipt requests
 * (received quantities per item, optionally generating a payable by installments or explicit
 * schedule).
 */
namespace IxteNo.Services;

public record PurchaseItemReq(long? Id, long ProductId, long? VariantId,
    decimal Qty, decimal UnitCost, long? PackageId = null, bool SetPackage = false);

public record PurchaseReq(long SupplierId, string ExpectedDate, decimal Freight,
    string Notes, PurchaseItemReq[] Items, string SupplierRef = null);

public record ReceiveLine(long ItemId, decimal Qty);

public record ParcelReq(string Due, decimal Amount);

/// <summary>
/// Only Lines and UpdateCost are required; the rest default to no payable, one installment, and
/// null due date, schedule and invoice number.
/// </summary>
public record ReceiveReq(ReceiveLine[] Lines, bool UpdateCost,
    bool GeneratePayable = false, int Installments = 1, string FirstDue = null,
    ParcelReq[] Schedule = null, string InvoiceNo = null);
