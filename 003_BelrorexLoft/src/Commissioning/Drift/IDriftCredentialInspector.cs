namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Inspects a commission's bound credential material for expiry and for
/// signing-certificate changes. This inspector reads the VALIDATED IDENTITY
/// METADATA the commission already records — the credential's expires instant,
/// the signing certificate's validity, thumbprint, and issuer — and never
/// resolves, imports, reads, or requests the private key or the credential
/// itself. A production implementation that reads no host credential material
/// at all reports material as not observable rather than refusing.
/// </summary>
public interface IDriftCredentialInspector
{
    /// <summary>
    /// Reads only the recorded expiry and certificate metadata; when none is readable the result is
    /// not observable instead of an error.
    /// </summary>
    CredentialExpiryObservation Inspect(LoftCommission commission);
}
