using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Reads credential expiry from the commissioning's credential binding, without reading any portal login.
/// </summary>
/// <remarks>
/// Any binding whose scheme is not none yields an observation carrying that scheme and whether the commission holds a
/// secure-store entry. A binding with no credential - none - is nothing to observe.
/// </remarks>
public sealed class BindingOnlyDriftCredentialInspector : IDriftCredentialInspector
{
    public CredentialExpiryObservation? Inspect(LoftCommission commission)
    {
        ArgumentNullException.ThrowIfNull(commission);

        // A missing credential binding is treated as scheme none, so it yields no observation just
        // as an explicit none does.
        var scheme = commission.Artifact.Endpoint.Credential?.Scheme ?? CommissionedCredentialScheme.None;
        if (scheme == CommissionedCredentialScheme.None)
        {
            return null;
        }

        // Reports presence only: whether the commission holds a credential, not anything about its
        // contents.
        return new CredentialExpiryObservation
        {
            Scheme = scheme,
            SecureStoreEntryPresent = commission.Credential is not null
        };
    }
}
