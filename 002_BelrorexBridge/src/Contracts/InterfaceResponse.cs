/*
 * Immutable records describing one interface and an optional metrics snapshot for it. A minimal
 * initializer yields a file-watcher interface whose state basis is configured, because unset
 * fields keep their written defaults.
 */
namespace Belrorex.Bridge.Contracts;

public record InterfaceResponse
{
    /// <summary>
    /// Each required member must be set in the object initializer, or the code creating the record
    /// does not compile.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string DirectoryPath { get; init; }
    public required string Status { get; init; }
    public string? ProfileName { get; init; }
    public string? FilePattern { get; init; }
    public DateTime CreatedAt { get; init; }
    public InterfaceMetricsSnapshot? Metrics { get; init; }
    public string SourceKind { get; init; } = "file_watcher";
    public string? SourceSystem { get; init; }
    public string? SourceType { get; init; }
    public string? SourceSubtype { get; init; }
    public string? ChannelName { get; init; }
    public string? ChannelType { get; init; }
    public string Transport { get; init; } = "File watch";
    public string? Standard { get; init; }
    /// <summary>
    /// Empty by default; record equality compares it by reference, not by contents.
    /// </summary>
    public List<string> MessageFamilies { get; init; } = [];
    public string? Destination { get; init; }
    public string? DestinationType { get; init; }
    public string? LatestMessageType { get; init; }
    public string StateBasis { get; init; } = "configured";
    public int RecentAlertCount { get; init; }
}

public record InterfaceMetricsSnapshot
{
    public long TotalMessagesProcessed { get; init; }
    public long TotalErrors { get; init; }
    public long TotalSuccesses { get; init; }
    public double ErrorRate { get; init; }
    public DateTime? LastMessageAt { get; init; }
    /// <summary>
    /// Holds "lifetime" unless the creator sets another window.
    /// </summary>
    public string Window { get; init; } = "lifetime";
}
