using System.Collections.Generic;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// A segment definition for the catalog API.
/// </summary>
public record Hl7SegmentDto {
    /// <summary>The HL7 segment code (e.g., "MSH").</summary>
    public required string Code { get; init; }

    /// <summary>The segment name.</summary>
    public required string Name { get; init; }

    /// <summary>The optionality (R, O, C, W, X).</summary>
    public required string Optionality { get; init; }

    /// <summary>The repeatability specification.</summary>
    public required string Repeatability { get; init; }

    /// <summary>The fields within this segment.</summary>
    public required List<Hl7FieldDto> Fields { get; init; }

    /// <summary>The default occurrence probability.</summary>
    public double DefaultProbability { get; init; }

    /// <summary>The default minimum repetitions.</summary>
    public int DefaultMinRepeat { get; init; }

    /// <summary>The default maximum repetitions.</summary>
    public int DefaultMaxRepeat { get; init; }
}

/// <summary>
/// A field definition.
/// </summary>
public record Hl7FieldDto {
    /// <summary>The 1-based position in the segment.</summary>
    public required int Position { get; init; }

    /// <summary>The field name.</summary>
    public required string Name { get; init; }

    /// <summary>The HL7 data type code.</summary>
    public required string DataType { get; init; }

    /// <summary>The optionality (R, O, C, W, X).</summary>
    public required string Optionality { get; init; }

    /// <summary>The repeatability (optional).</summary>
    public string Repeatability { get; init; }

    /// <summary>The maximum length constraint.</summary>
    public int? Length { get; init; }
}

/// <summary>
/// The catalog of message families for an HL7 standard.
/// </summary>
public record Hl7CatalogResponse {
    /// <summary>The HL7 version standard.</summary>
    public required string Standard { get; init; }

    /// <summary>The message families.</summary>
    public required List<Hl7FamilyDto> Families { get; init; }
}

/// <summary>
/// A message family grouping trigger events.
/// </summary>
public record Hl7FamilyDto {
    /// <summary>The family name.</summary>
    public required string Family { get; init; }

    /// <summary>The trigger event codes.</summary>
    public required List<string> TriggerEvents { get; init; }
}

/// <summary>
/// Result of a table lookup or value search.
/// </summary>
public record LookupResultDto {
    /// <summary>The value code.</summary>
    public required string Code { get; init; }

    /// <summary>The value description.</summary>
    public required string Description { get; init; }

    /// <summary>Category.</summary>
    public string Category { get; init; }
}

/// <summary>
/// A field reference extracted from a message profile.
/// </summary>
public record FieldReferenceDto {
    /// <summary>The segment this field belongs to.</summary>
    public required string Segment { get; init; }

    /// <summary>The 1-based position in the segment.</summary>
    public required int Position { get; init; }

    /// <summary>The field name.</summary>
    public required string Name { get; init; }

    /// <summary>The HL7 data type code.</summary>
    public required string DataType { get; init; }

    /// <summary>The optionality (R, O, C, W, X).</summary>
    public required string Optionality { get; init; }

    /// <summary>The maximum length constraint.</summary>
    public int? MaxLength { get; init; }

    /// <summary>The repeatability specification.</summary>
    public string Repeatability { get; init; }

    /// <summary>Table reference.</summary>
    public string TableReference { get; init; }

    /// <summary>Sub-components.</summary>
    public IReadOnlyList<ComponentReferenceDto> Components { get; init; }

    /// <summary>Description.</summary>
    public string Description { get; init; }
}
