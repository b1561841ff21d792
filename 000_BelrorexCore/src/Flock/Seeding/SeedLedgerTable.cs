namespace Belrorex.Flock.Seeding;

/// <summary>The keys (as text) of the rows one seed wrote into one table.</summary>
public sealed record SeedLedgerTable(string? Schema, string Table, List<string> KeyColumns, List<List<string>> Keys);
