namespace Belrorex.Flock.Output;

/// <summary>How many rows a seed wrote (or, in a dry run, would write) into one table.</summary>
public sealed record TableRowCount(string TableName, int Rows);
