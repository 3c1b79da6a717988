namespace IxteNo.Services;

// Access profile row. Perms maps each permission key to its flag value.
// Users is the count of users assigned to this profile.
public record ProfileRow(long Id, string Name, Dictionary<string, int> Perms, int Users);

// Request body for saving an access profile: its name and permissions.
public record AccessProfileReq(string Name, Dictionary<string, int> Perms);
