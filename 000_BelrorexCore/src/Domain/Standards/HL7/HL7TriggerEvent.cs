using System.Text.Json.Serialization;

namespace Belrorex.Core.Domain.Standards.HL7;

/// <summary>
/// The structure of one HL7 v2 message (trigger event), e.g. <c>ADT_A01</c>: its segments and
/// groups in order.
/// </summary>
public sealed record HL7TriggerEvent
{
    /// <summary>The structure code with an underscore, e.g. <c>ADT_A01</c>.</summary>
    public required string Code { get; init; }

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<HL7MessageSegment> Segments { get; init; } = [];
}

/// <summary>
/// One segment (or group marker) of a message structure, with the optionality and repeatability
/// it has at that place.
/// </summary>
public sealed record HL7MessageSegment
{
    /// <summary>The segment code (e.g. <c>PID</c>), or the group name when <see cref="IsGroup"/>.</summary>
    [JsonPropertyName("code")]
    public required string SegmentCode { get; init; }

    /// <summary>The segment's name, e.g. <c>Patient Identification</c>.</summary>
    public string SegmentDesc { get; init; } = string.Empty;

    public bool IsGroup { get; init; }

    /// <summary><c>R</c> required, <c>O</c> optional.</summary>
    public string Optionality { get; init; } = "O";

    /// <summary><c>Y</c> repeating, <c>N</c> not.</summary>
    public string Repeatability { get; init; } = "N";

    /// <summary>The groups the segment sits in, outermost first, joined by '/'; null at the top level.</summary>
    public string? GroupPath { get; init; }
}
