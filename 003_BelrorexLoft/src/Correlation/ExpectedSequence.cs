/*
 * Declares named chains of HL7 v2 message types, each step with an optional interface and a
 * latency limit, plus four built-in chains gathered in one list.
 */
namespace Belrorex.Loft.Correlation;

public record ExpectedSequence
{
    public required string Name { get; init; }
    public IReadOnlyList<SequenceStep> Steps { get; init; } = [];
}

public record SequenceStep
{
    public required string MessageType { get; init; }
    /// <summary>
    /// Left null in every built-in step, since none of them sets it.
    /// </summary>
    public string? ExpectedInterface { get; init; }
    public TimeSpan MaxLatency { get; init; }
}

public static class BuiltInSequences
{
    /// <summary>
    /// Each built-in sequence starts with a TimeSpan.Zero step, and later steps get wider limits:
    /// Admission allows 30 minutes for ORM^O01 and 4 hours for ORU^R01.
    /// </summary>
    public static readonly ExpectedSequence Admission = new()
    {
        Name = "Admission",
        Steps =
        [
            new SequenceStep { MessageType = "ADT^A01", MaxLatency = TimeSpan.Zero },
            new SequenceStep { MessageType = "ORM^O01", MaxLatency = TimeSpan.FromMinutes(30) },
            new SequenceStep { MessageType = "ORU^R01", MaxLatency = TimeSpan.FromHours(4) }
        ]
    };

    public static readonly ExpectedSequence Pharmacy = new()
    {
        Name = "Pharmacy",
        Steps =
        [
            new SequenceStep { MessageType = "RDE^O11", MaxLatency = TimeSpan.Zero },
            new SequenceStep { MessageType = "RDS^O13", MaxLatency = TimeSpan.FromHours(2) },
            new SequenceStep { MessageType = "RAS^O17", MaxLatency = TimeSpan.FromHours(8) }
        ]
    };

    /// <summary>
    /// Lab's two steps repeat the last two steps of Admission, so one order and result pair fits
    /// both sequences.
    /// </summary>
    public static readonly ExpectedSequence Lab = new()
    {
        Name = "Lab",
        Steps =
        [
            new SequenceStep { MessageType = "ORM^O01", MaxLatency = TimeSpan.Zero },
            new SequenceStep { MessageType = "ORU^R01", MaxLatency = TimeSpan.FromHours(4) }
        ]
    };

    public static readonly ExpectedSequence Discharge = new()
    {
        Name = "Discharge",
        Steps =
        [
            new SequenceStep { MessageType = "ADT^A03", MaxLatency = TimeSpan.Zero }
        ]
    };

    /// <summary>
    /// Static fields initialize in text order, so this list must stay below the four sequences or
    /// it would hold nulls.
    /// </summary>
    public static readonly IReadOnlyList<ExpectedSequence> All = [Admission, Pharmacy, Lab, Discharge];
}
