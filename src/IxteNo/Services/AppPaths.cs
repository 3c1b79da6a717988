namespace IxteNo.Services;

/// <summary>Pastas do programa: tudo fica em LocalApplicationData/IxteNo (no Linux, XDG_DATA_HOME/IxteNo).</summary>
public static class AppPaths
{
    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet; Ensure creates it.
    /// </summary>
    public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "IxteNo");
    public static string Db => Path.Combine(Data, "dados.db");
    public static string Backups => Path.Combine(Data, "backups");
    public static string Logs => Path.Combine(Data, "logs");
    public static string License => Path.Combine(Data, "licenca.json");

    /// <summary>
    /// CreateDirectory does nothing for a folder that already exists, so calling this on every
    /// start changes nothing after the first run.
    /// </summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Backups);
        Directory.CreateDirectory(Logs);
    }
}

/// <summary>Papéis fixos gravados em users.role.</summary>
public static class Roles
{
    public const string Admin = "admin";
}
