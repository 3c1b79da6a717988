/// <summary>
/// Immutable record bundling username, code and password, compared by value.
/// </summary>
internal record RecoverReq(string Username, string Code, string Password);
