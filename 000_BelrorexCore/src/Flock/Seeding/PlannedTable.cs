using Belrorex.Flock.Core.Model;

namespace Belrorex.Flock.Seeding;

/// <summary>The rows to insert into one table, and the columns to read back from each insert.</summary>
public sealed class PlannedTable
{
    public PlannedTable(TableSchema table, IReadOnlyList<string> columns)
    {
        Table = table;
        Columns = columns;
    }

    public TableSchema Table { get; }

    /// <summary>The columns each insert writes.</summary>
    public IReadOnlyList<string> Columns { get; }

    public List<PlannedRow> Rows { get; } = [];

    /// <summary>Columns the database assigns that child rows point at; the insert returns them.</summary>
    public HashSet<string> Returned { get; } = new(StringComparer.OrdinalIgnoreCase);
}
