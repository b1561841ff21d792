namespace Belrorex.Flock.Output;

/// <summary>Whether every row of a table that sets a foreign key finds the row it points at.</summary>
/// <param name="ViolationCount">Rows whose key points at no row.</param>
public sealed record FkIntegrityCheck(string ConstraintName, string FromTable, string ToTable, bool Passed, int ViolationCount);
