namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>One message type a vendor sent, how often, and its segment sequence.</summary>
public sealed record MessagePattern
{
    public required string MessageType { get; init; }

    public int Count { get; init; }

    /// <summary>The segment codes of the first sample of the type, in order.</summary>
    public List<string> SegmentSequence { get; init; } = [];
}
