namespace Belrorex.Flock.Output;

/// <summary>What a seed shows for itself: rows per table and a foreign-key check per constraint.</summary>
public sealed record SeedProof(IReadOnlyList<TableRowCount> TableRowCounts, IReadOnlyList<FkIntegrityCheck> FkIntegrity);
