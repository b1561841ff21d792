namespace Belrorex.Core.Domain.Standards.HL7;

/// <summary>The definition of one HL7 v2 data type; a composite type lists its components.</summary>
public sealed record HL7DataTypeDefinition
{
    public required string Code { get; init; }

    public required string Name { get; init; }

    public string Description { get; init; } = string.Empty;

    /// <summary><c>Primitive</c> or <c>Composite</c>.</summary>
    public string Category { get; init; } = string.Empty;

    public IReadOnlyList<HL7ComponentDefinition> Components { get; init; } = [];
}

/// <summary>One component of a composite data type.</summary>
public sealed record HL7ComponentDefinition
{
    /// <summary>1-based position in the composite.</summary>
    public required int Position { get; init; }

    public required string Name { get; init; }

    public required string DataType { get; init; }
}
