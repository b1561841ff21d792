namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// Identity info about the connected Rhapsody / InfoRouter server. Fetched once at client
/// construction and then on explicit request — not polled.
/// </summary>
public record RhapsodyServerInfo
{
    public required RhapsodyVersion Version { get; init; }
    /// <summary>
    /// Local UTC clock at construction unless the initializer sets it.
    /// </summary>
    public DateTimeOffset FetchedAt { get; init; } = DateTimeOffset.UtcNow;
}
