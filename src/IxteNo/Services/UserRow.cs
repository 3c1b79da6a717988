namespace IxteNo.Services;

// Row returned for each user account. ProfileName is the user's assigned
// profile; null when none is assigned.
public record UserRow(long Id, string Username, string Name, string Role, bool Active, bool MustChange, string LastLogin, string? ProfileName = null);
