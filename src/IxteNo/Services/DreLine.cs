/*
 * Immutable line pairing a name with a value and an amount paid.
 */
namespace IxteNo.Services;

/// <summary>
/// Paid defaults to zero, and lines with equal fields compare equal.
/// </summary>
public record DreLine(string Name, decimal Value, decimal Paid = 0);
