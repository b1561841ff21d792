namespace Belrorex.Flock.Seeding;

/// <summary>One seed: its id, when it ran, and the keys it wrote per table in insert order.</summary>
public sealed record SeedLedgerRun(string RunId, DateTime SeededAtUtc, List<SeedLedgerTable> Tables);
