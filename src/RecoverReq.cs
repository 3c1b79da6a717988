using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;

/// <summary>
/// Username, code and new password arrive in one request; this record validates none of them.
/// </summary>
internal record RecoverReq(string Username, string Code, string Password);
