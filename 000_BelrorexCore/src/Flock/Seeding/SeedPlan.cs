namespace Belrorex.Flock.Seeding;

/// <summary>The tables to seed in insert order (parents before children) and what was left out and why.</summary>
public sealed record SeedPlan(IReadOnlyList<PlannedTable> Tables, IReadOnlyList<string> Warnings)
{
    public int TotalRows => Tables.Sum(t => t.Rows.Count);
}
