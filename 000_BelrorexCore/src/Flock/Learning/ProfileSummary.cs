namespace Belrorex.Flock.Learning;

/// <summary>A stored profile in brief: its name, table count, total sampled rows and creation time.</summary>
public sealed record ProfileSummary(string Name, int TableCount, long RowCount, DateTime CreatedAt);
