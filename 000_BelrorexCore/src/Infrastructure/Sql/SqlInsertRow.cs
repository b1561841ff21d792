namespace Belrorex.Core.Infrastructure.Sql;

/// <summary>The values of one inserted row, in the order of its table's columns.</summary>
public sealed record SqlInsertRow(IReadOnlyList<object?> Values);
