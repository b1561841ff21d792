/*
 * Describes one alert destination: the required Type chooses the kind of provider, and the
 * optional fields supply whatever that kind needs. SMTP defaults to port 587 with TLS on.
 */
namespace Belrorex.Loft.Alerts;

public sealed record AlertChannelSpec
{
    public required string Type { get; init; }
    public string? Url { get; init; }
    public string? FilePath { get; init; }
    public string? RoutingKey { get; init; }
    public string? ApiKeyHeader { get; init; }
    public string? SmtpHost { get; init; }
    public int SmtpPort { get; init; } = 587;
    public string? From { get; init; }
    public IReadOnlyList<string>? To { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public bool UseTls { get; init; } = true;
}
