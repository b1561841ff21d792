namespace Belrorex.Flock.Output;

/// <summary>
/// The outcome of a seed: for a real seed <see cref="Output"/> is a message saying what was written,
/// for a dry run it is the SQL the seed would run.
/// </summary>
public sealed record SeedSummary(string Output, SeedProof Proof, bool DryRun);
