using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxteNo.Services;

/// <summary>
/// City and State may be null; all other registration fields are required strings.
/// </summary>
public record RegisterReq(string CustomerName, string Document, string ContactName,
    string Email, string Phone, string? City, string? State, string ActivationCode);
