namespace Belrorex.Core.Domain.Standards.HL7;

/// <summary>An HL7 v2 code table, e.g. 0001 Administrative Sex.</summary>
public sealed record HL7TableDefinition
{
    public required int Id { get; init; }

    public required string Name { get; init; }

    public IReadOnlyList<HL7TableValue> Values { get; init; } = [];
}

/// <summary>One value of an HL7 code table.</summary>
public sealed record HL7TableValue
{
    public required string Code { get; init; }

    public string Description { get; init; } = string.Empty;
}
