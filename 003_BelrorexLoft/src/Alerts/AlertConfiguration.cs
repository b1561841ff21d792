namespace Belrorex.Loft.Alerts;

/// <summary>
/// Configuration for alerting on an interface.
/// </summary>
public record AlertConfiguration
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AlertConfiguration"/> class with default values.
    /// </summary>
    public AlertConfiguration()
    {
        // Defaults are set here because object initializers run after the constructor, so any init
        // value replaces them.
        DeduplicationWindow = TimeSpan.FromMinutes(5);
        EscalationThreshold = TimeSpan.FromMinutes(15);
        // Console is the only channel unless an initializer supplies another list.
        NotificationChannels = ["console"];
        // Starts empty rather than null, so an unset recipient list can be enumerated without a
        // null check.
        DigestRecipients = [];
    }

    /// <summary>
    /// Gets the interface this configuration applies to.
    /// </summary>
    public required Guid InterfaceId { get; init; }

    /// <summary>
    /// Gets the deduplication window - alerts within this window are grouped.
    /// </summary>
    public TimeSpan DeduplicationWindow { get; init; }

    /// <summary>
    /// Gets the time after which an unacknowledged alert escalates.
    /// </summary>
    public TimeSpan EscalationThreshold { get; init; }

    /// <summary>
    /// Gets the notification channels to use ("console", "log", "webhook", "smtp").
    /// </summary>
    public IReadOnlyList<string> NotificationChannels { get; init; }

    /// <summary>
    /// Gets the email recipients for hourly digest.
    /// </summary>
    public IReadOnlyList<string> DigestRecipients { get; init; }
}
