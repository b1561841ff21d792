using Belrorex.Loft.Stages;

namespace Belrorex.Loft.Ingestion;

/// <summary>Represents an ingested message with its source and routing information.</summary>
public record IngestedMessage(
    string InterfaceId,
    string RawContent,
    string SourceType,
    string? FilePath,
    DateTimeOffset ReceivedAt,
    IReadOnlyDictionary<string, string>? Metadata)
{
    /// <summary>Processing stage the message is in.</summary>
    public InterfaceStage Stage { get; init; }
}

/// <summary>Current status snapshot of a message source (file or listener).</summary>
public record MessageSourceStatus(
    string SourceType,
    bool IsRunning,
    long MessagesReceived,
    long ErrorCount,
    DateTimeOffset? LastMessageAt,
    bool? IsHealthy = null,
    int ConsecutiveFailures = 0,
    string? Name = null,
    string? InterfaceId = null,
    bool InterfaceIdIsPrefix = false);
