namespace Belrorex.Bridge.Contracts;

/// <summary>An HL7 data type; a composite lists its components.</summary>
public record DataTypeReferenceDto
{
    public required string Code { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    /// <summary><c>Primitive</c> or <c>Composite</c>.</summary>
    public string? Category { get; init; }

    /// <summary>Null for a primitive type.</summary>
    public IReadOnlyList<ComponentReferenceDto>? Components { get; init; }
}
