namespace IxteNo.Services;

/// <summary>
/// Item de uma venda existente a devolver.</summary>
/// <param name="SaleItemId">Id da linha em sale_items.</param>
/// <param name="Qty">Quantidade devolvida.</param>
public record ReturnItemReq(long SaleItemId, decimal Qty);

/// <summary>
/// Pedido de devolução.</summary>
/// <param name="Items">Itens devolvidos.</param>
/// <param name="Reason">Motivo da devolução.</param>
/// <param name="Mode">Forma do reembolso.</param>
/// <param name="MethodId">Id da forma de pagamento, ou null.</param>
public record ReturnReq(ReturnItemReq[] Items, string Reason, string Mode, long? MethodId);

/// <summary>
/// Uma linha da venda, como a tela de devolução mostra.</summary>
public record ReturnLine(long SaleItemId, string Product, string Variant, string PackName,
    decimal Sold, decimal Returned, decimal Remaining, decimal UnitPrice, decimal UnitRefund);
