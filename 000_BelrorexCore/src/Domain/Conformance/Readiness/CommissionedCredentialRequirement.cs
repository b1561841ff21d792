namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// The credential a commissioned endpoint requires: the scheme and a label, never the secret.
/// </summary>
public sealed record CommissionedCredentialRequirement
{
    /// <summary>The authentication scheme.</summary>
    public required CommissionedCredentialScheme Scheme { get; init; }

    /// <summary>A human label for the credential (not its value).</summary>
    public string? Label { get; init; }
}
