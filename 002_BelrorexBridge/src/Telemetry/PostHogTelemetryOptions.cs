/*
 * Mutable settings for batched telemetry delivery, with defaults for every value and ApiKey
 * starting empty.
 */
namespace Belrorex.Bridge.Telemetry;

public sealed class PostHogTelemetryOptions
{
    public string ApiKey { get; set; } = string.Empty;
    public string Host { get; set; } = "https://us.posthog.com";
    public int BatchSize { get; set; } = 10;
    public int FlushIntervalSeconds { get; set; } = 30;
}
