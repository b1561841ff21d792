namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>Per-slot credential-resolution outcome consumed by the cron loop.</summary>
public sealed record DependencyCredentialResolution(bool Resolved, DependencyCredential? Credential, string? FailureDetail)
{
    /// <summary>Credential-free modality (none): resolution trivially "succeeds" with nothing to resolve.</summary>
    public static DependencyCredentialResolution Open() => new(true, null, null);

    /// <summary>
    /// Only this factory pairs success with a credential.
    /// </summary>
    public static DependencyCredentialResolution From(DependencyCredential credential) => new(true, credential, null);

    /// <summary>
    /// Failure never carries a credential; FailureDetail holds the reason instead.
    /// </summary>
    public static DependencyCredentialResolution Unresolved(string detail) => new(false, null, detail);
}
