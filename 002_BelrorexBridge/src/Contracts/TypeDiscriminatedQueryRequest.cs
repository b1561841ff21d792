/*
 * Query request with a required Type string and optional interface, organization, time-window,
 * metric and message filters, each left null when not given.
 */
namespace Belrorex.Bridge.Contracts;

public record TypeDiscriminatedQueryRequest
{
    public required string Type { get; init; }
    public Guid? InterfaceId { get; init; }
    public Guid? OrgId { get; init; }
    public DateTimeOffset? Since { get; init; }
    public DateTimeOffset? Until { get; init; }
    public string? Granularity { get; init; }
    public string? Metric { get; init; }
    public int? N { get; init; }
    public string? MessageType { get; init; }
    public string? ValidationStatus { get; init; }
    /// <summary>
    /// Paging defaults to the first 100 rows, from offset 0, when Limit and Offset are omitted.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int Offset { get; init; } = 0;
}
