/*
 * Holds the Loft settings as plain mutable classes with built-in defaults, so a fresh
 * LoftConfiguration has every group created with new() and filled with the values below.
 */
namespace Belrorex.Bridge.Configuration;

public class LoftConfiguration
{
    /// <summary>
    /// Name of the configuration section these settings belong to.
    /// </summary>
    public const string SectionName = "Loft";

    public ServerConfig Server { get; set; } = new();
    public AuthConfig Auth { get; set; } = new();
    public DatabaseConfig Database { get; set; } = new();
    public AlertingConfig Alerting { get; set; } = new();
    public FleetSyncConfig FleetSync { get; set; } = new();
}

public class ServerConfig
{
    public int Port { get; set; } = 5000;
    public string[] CorsOrigins { get; set; } = ["http://localhost:3000"];
}

public class AuthConfig
{
    public string Provider { get; set; } = "none";
    public string SupabaseUrl { get; set; } = string.Empty;
    public string SupabaseKey { get; set; } = string.Empty;
}

public class DatabaseConfig
{
    public string Provider { get; set; } = "sqlite";
    public string ConnectionString { get; set; } = "Data Source=loft.db";
}

public class AlertingConfig
{
    public string[] DefaultChannels { get; set; } = ["console"];
    /// <summary>
    /// Digest time is kept as text such as 08:00, alongside a time zone name; nothing here parses
    /// either value.
    /// </summary>
    public string DigestTime { get; set; } = "08:00";
    public string DigestTimezone { get; set; } = "America/New_York";
}

public class FleetSyncConfig
{
    /// <summary>
    /// Fleet sync is off by default, with an empty key and a local config version of 0.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public string ApiKey { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = "https://api.fleet-sync.example";
    public int SyncIntervalSeconds { get; set; } = 300;
    public int LocalConfigVersion { get; set; } = 0;
}
