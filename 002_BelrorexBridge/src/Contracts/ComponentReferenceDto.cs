namespace Belrorex.Bridge.Contracts;

/// <summary>One component of a composite HL7 data type.</summary>
public record ComponentReferenceDto
{
    /// <summary>The 1-based position in the composite.</summary>
    public required int Position { get; init; }

    public required string Name { get; init; }

    /// <summary>The component's HL7 data type code.</summary>
    public required string DataType { get; init; }
}
