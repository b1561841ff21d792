namespace Belrorex.Core.Domain.Standards.HL7;

/// <summary>The definition of one HL7 v2 segment and its fields.</summary>
public sealed record HL7SegmentDefinition
{
    public required string Code { get; init; }

    public required string Name { get; init; }

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<HL7FieldDefinition> Fields { get; init; } = [];
}

/// <summary>The definition of one field of a segment.</summary>
public sealed record HL7FieldDefinition
{
    /// <summary>1-based position in the segment.</summary>
    public required int Position { get; init; }

    public required string Name { get; init; }

    /// <summary>The data type code, e.g. <c>XPN</c>.</summary>
    public required string DataType { get; init; }

    /// <summary>Maximum length; zero when none is set.</summary>
    public int Length { get; init; }

    /// <summary><c>R</c> required, <c>O</c> optional.</summary>
    public string Optionality { get; init; } = "O";

    /// <summary><c>Y</c> repeating, <c>N</c> not.</summary>
    public string Repeatability { get; init; } = "N";

    /// <summary>The HL7 table the value comes from, when any.</summary>
    public int? TableId { get; init; }

    public string Description { get; init; } = string.Empty;
}
