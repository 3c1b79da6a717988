namespace IxteNo.Services;

/// <summary>Recebimento de fiado: cliente, valor, forma de pagamento, data e observação.</summary>
public record FiadoReceiveReq(long PersonId, decimal Amount, long? MethodId, string Date, string? Note);
