// Bodies de invocação da API (records para desserialização do JSON).
internal record SetupReq(string Name, string Username, string Password);
/// <summary>
/// These records are request bodies deserialized from API JSON; property names follow the JSON
/// fields.
/// </summary>
internal record LoginReq(string Username, string Password);
internal record ActiveReq(bool Active);
internal record GroupReq(string Name);
internal record CountReq(int Count);
internal record SalesSetReq(bool AllowNegative);
/// <summary>
/// ZeroUncounted chooses whether items left uncounted are set to zero when the count is finished.
/// </summary>
internal record FinishReq(bool ZeroUncounted);
/// <summary>
/// Pct is nullable, so a rate request may leave the percentage out.
/// </summary>
internal record RateReq(string Key, decimal? Pct);
internal record SugItem(long ProductId, decimal Qty, decimal UnitCost);
internal record SugOrderReq(long SupplierId, SugItem[] Items);
internal record SupportOpenReq(string Subject);
internal record SupportMsgReq(string Body);
internal record SupportSignalReq(string Type, System.Text.Json.JsonElement? Payload);
internal record SupportShareReq(string Action);
internal record ProfileReq(string Name);
/// <summary>
/// Current is the password being replaced (own account and recovery code); Password is the new one.
/// </summary>
internal record PasswordReq(string? Current, string Password);
internal record UserReq(string Username, string Name, string Role, string Password, bool Active = true);
internal record SettingsReq(int Port, bool Lan, string? UpdateUrl);
internal record LicenseReq(string? Json);
