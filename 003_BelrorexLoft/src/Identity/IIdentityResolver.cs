/*
 * Resolves a patient identity against a given endpoint within a read timeout; the enum lists three
 * outcomes.
 */
namespace Belrorex.Loft.Identity;

public interface IIdentityResolver
{
    Task<IdentityResolution> ResolveAsync(
        PatientIdentity identity,
        string mpiEndpoint,
        TimeSpan readTimeout,
        CancellationToken cancellationToken = default);
}

public enum IdentityResolutionOutcome
{
    Resolved,
    Unknown,
    Unavailable
}
