namespace Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;

/// <summary>One resource profile an endpoint's CapabilityStatement declares.</summary>
/// <param name="ResourceType">The resource type.</param>
/// <param name="DeclaredProfile">The profile declared (the base resource definition when none is).</param>
/// <param name="IsRequiredProfile">True when an installed IG marks the profile required.</param>
public sealed record CapabilityStatementEntry(string ResourceType, string DeclaredProfile, bool IsRequiredProfile);
