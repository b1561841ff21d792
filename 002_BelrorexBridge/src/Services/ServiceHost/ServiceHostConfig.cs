using Belrorex.Loft.Configuration;

namespace Belrorex.Bridge.Services.ServiceHost;

/// <summary>Root configuration for Belrorex Loft service mode.</summary>
public class ServiceHostConfig
{
    /// <summary>License key for Pro features. Null means free tier.</summary>
    public string? LicenseKey { get; set; }

    /// <summary>TCP port for the /health and /status endpoint. Default: 5050.</summary>
    public int HealthPort { get; set; } = 5050;

    /// <summary>Logging configuration for file and Event Log output.</summary>
    public ServiceLogConfig Log { get; set; } = new();

    /// <summary>
    /// Message sources loaded from the <c>sources:</c> section of config.yaml.
    /// Empty by default — service starts with health endpoint only when no sources configured.
    /// </summary>
    public LoftSourceConfiguration Sources { get; set; } = new();

    /// <summary>
    /// Service-level alerting configuration. Each entry under
    /// <c>loft.alerting.channels</c> in <c>config.yaml</c> is registered at startup as an
    /// alert destination — webhook, PagerDuty, SMTP email, or a plugin channel. Empty by
    /// default.
    /// </summary>
    public ServiceAlertingConfig Alerting { get; set; } = new();
}

/// <summary>
/// Service-level alerting settings, deserialized from the
/// <c>loft.alerting</c> section of <c>config.yaml</c>.
/// </summary>
public class ServiceAlertingConfig
{
    /// <summary>
    /// Alert channels, registered in order. Each entry selects an
    /// <see cref="Belrorex.Loft.Alerts.IAlertProvider"/> via <see cref="AlertChannelConfig.Type"/>
    /// (<c>webhook</c>, <c>pagerduty</c>, <c>smtp</c>, <c>plugin</c>) and supplies that
    /// channel's destination and credential settings.
    /// </summary>
    public List<AlertChannelConfig> Channels { get; set; } = new();
}

/// <summary>
/// One alert channel's destination and credential settings. Fields are
/// channel-type-specific; unused fields for a given <see cref="Type"/> are ignored.
/// </summary>
public class AlertChannelConfig
{
    /// <summary>Channel kind: <c>webhook</c> (default), <c>pagerduty</c>, <c>smtp</c>, or <c>plugin</c>.</summary>
    public string Type { get; set; } = "webhook";

    /// <summary>Optional operator label for this channel (e.g. <c>primary-email</c>).</summary>
    public string? Name { get; set; }

    /// <summary>Destination URL for <c>webhook</c> (monitoring webhook URL) and <c>plugin</c> channels.</summary>
    public string? Url { get; set; }

    /// <summary>Integration routing key for <c>pagerduty</c> channels.</summary>
    public string? RoutingKey { get; set; }

    /// <summary>SMTP relay host for <c>smtp</c> channels.</summary>
    public string? SmtpHost { get; set; }

    /// <summary>SMTP relay port for <c>smtp</c> channels. Default: 587.</summary>
    public int SmtpPort { get; set; } = 587;

    /// <summary>Whether to use TLS for <c>smtp</c> channels. Default: true.</summary>
    public bool UseTls { get; set; } = true;

    /// <summary>Sender address for <c>smtp</c> channels.</summary>
    public string? From { get; set; }

    /// <summary>Recipient address(es) — comma-separated — for <c>smtp</c> channels.</summary>
    public string? To { get; set; }

    /// <summary>SMTP username for <c>smtp</c> channels (optional).</summary>
    public string? Username { get; set; }

    /// <summary>SMTP password for <c>smtp</c> channels (optional).</summary>
    public string? Password { get; set; }
}

/// <summary>Output configuration for file logging and Windows Event Log.</summary>
public class ServiceLogConfig
{
    /// <summary>
    /// This runs from the Path initializer on every new instance. The YAML key loft:log:path
    /// overwrites it only after construction.
    /// </summary>
    private static string GetDefaultLogPath()
    {
        // This matches GetDefaultConfigPath, so logs sit in a "logs" folder beside the default
        // Windows config file.
        if (OperatingSystem.IsWindows())
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Belrorex", "logs");
        }

        // Any non-Windows platform gets this directory.
        return "/var/log/belrorex";
    }

    /// <summary>Directory for rolling log files. Platform-appropriate default is set at init.</summary>
    public string Path { get; set; } = GetDefaultLogPath();

    /// <summary>Rotation policy: "daily" or "hourly".</summary>
    public string Rotation { get; set; } = "daily";

    /// <summary>Number of rolled log files to retain.</summary>
    public int RetentionDays { get; set; } = 30;

    /// <summary>Log file format: "json" or "text".</summary>
    public string Format { get; set; } = "json";

    /// <summary>Maximum size per log file in megabytes before rolling.</summary>
    public int MaxFileSizeMb { get; set; } = 100;
}
