namespace Belrorex.Core.Infrastructure.Sql;

/// <summary>One table of a script: its name and columns, in value order.</summary>
public sealed record SqlTableSpec(string Name, IReadOnlyList<SqlColumnSpec> Columns);
