namespace Belrorex.Loft.Identity;

/// <summary>
/// A patient identifier as a message carries it: the CX-1 id and its CX-4 assigning authority.
/// </summary>
public sealed record PatientIdentity(string Id, string Cx4Authority);
