/*
 * Two positional records hold the same person fields; the second adds an identifier and an update
 * stamp.
 */
namespace IxteNo.Services;

/// <summary>
/// Active defaults to true and StateReg to null, so callers may leave out both trailing arguments.
/// </summary>
public record PersonReq(
    string Kind,
    string Name,
    string TradeName,
    string Document,
    string[] Roles,
    string Phone,
    string Whatsapp,
    string Email,
    string Zip,
    string Street,
    string Number,
    string Complement,
    string District,
    string City,
    string State,
    string Notes,
    bool Active = true,
    string? StateReg = null);

/// <summary>
/// Unlike PersonReq, every argument here is required, and UpdatedAt is a string.
/// </summary>
public record PersonRow(
    long Id,
    string Kind,
    string Name,
    string TradeName,
    string Document,
    string[] Roles,
    string Phone,
    string Whatsapp,
    string Email,
    string Zip,
    string Street,
    string Number,
    string Complement,
    string District,
    string City,
    string State,
    string Notes,
    bool Active,
    string UpdatedAt,
    string? StateReg);
