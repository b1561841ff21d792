namespace Belrorex.Bridge.Contracts;

/// <summary>An HL7 code table and its values.</summary>
public record TableReferenceDto
{
    /// <summary>The table number, four digits (e.g. <c>0001</c>).</summary>
    public required string TableId { get; init; }

    public required string TableName { get; init; }

    public required List<TableValueDto> Values { get; init; }
}

/// <summary>One value of an HL7 code table.</summary>
public record TableValueDto
{
    public required string Code { get; init; }

    public required string Description { get; init; }
}
