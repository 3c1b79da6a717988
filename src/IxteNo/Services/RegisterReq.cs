/*
 * Carries customer registration details and an activation code; only City and State are declared
 * nullable.
 */
namespace IxteNo.Services;

public record RegisterReq(string CustomerName, string Document, string ContactName,
    string Email, string Phone, string? City, string? State, string ActivationCode);
