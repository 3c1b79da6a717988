/// <summary>
/// Immutable positional records that carry request fields; equality compares every field by value.
/// </summary>
internal record NfceCancelReq(string Reason);

internal record ReceiptSetReq(string Name, string Doc, string Address, string Phone, string Footer, string Paper);

internal record DestReq(string Path);
internal record OpenReq(string Where);
