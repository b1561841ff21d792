namespace Belrorex.Bridge.Configuration;

/// <summary>The folder the Bridge keeps its local state in.</summary>
public static class BridgeDataFolder
{
    /// <summary>The setting naming the folder local state lives in.</summary>
    public const string DataPathKey = "Belrorex:DataPath";

    /// <summary>The data folder: <c>Belrorex:DataPath</c>, or ~/.belrorex by default.</summary>
    public static string DataPath(IConfiguration configuration)
    {
        var configured = configuration[DataPathKey];
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex")
            : configured;
    }
}
