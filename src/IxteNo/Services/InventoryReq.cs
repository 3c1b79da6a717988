namespace IxteNo.Services;

/// <summary>Solicitação de inventário: nome e agrupamento opcionais.</summary>
public record InventoryReq(string? Name, long? GroupId);
/// <summary>Contagem de inventário de um produto (ou de uma variação).</summary>
public record InvCountReq(long ProductId, long? VariantId, decimal Qty, string? Mode);
