/*
 * Request to return sale items, optionally refunding them, alongside a replacement sale.
 */
namespace IxteNo.Services;

public record ExchangeReq(ReturnItemReq[] ReturnItems, string? Reason, SaleReq NewSale, long? RefundMethodId);
