namespace Belrorex.Flock.Validation;

/// <summary>One rule a generated patient's record breaks.</summary>
/// <param name="Mrn">The patient's medical record number.</param>
/// <param name="Rule">The rule's name (e.g. <c>birth-date</c>).</param>
public sealed record PopulationIssue(string Mrn, string Rule, string Message);
