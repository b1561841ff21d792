namespace Belrorex.Loft.Analytics;

/// <summary>
/// Parameters for a top-N interfaces by metric analytics query.
/// </summary>
public record TopNQuery
{
    /// <summary>Start of the time window (UTC).</summary>
    public DateTimeOffset Since { get; init; }

    /// <summary>End of the time window (UTC).</summary>
    public DateTimeOffset Until { get; init; }

    /// <summary>Metric to rank by: "messages_failed" | "messages_total" | "error_rate".</summary>
    public string Metric { get; init; } = "messages_failed";

    /// <summary>Maximum number of ranked interfaces to return.</summary>
    public int N { get; init; } = 10;

    /// <summary>Tenant constraint; null for platform-wide (platform admin only).</summary>
    public Guid? OrgId { get; init; }
}

/// <summary>
/// One entry in a top-N query result.
/// </summary>
public record TopNItem
{
    public Guid InterfaceId { get; init; }
    public string InterfaceName { get; init; }
    public double Value { get; init; }
    /// <summary>
    /// Rank is stored on each item rather than implied by list position, so an item keeps its place
    /// when taken out of the list.
    /// </summary>
    public int Rank { get; init; }
}
