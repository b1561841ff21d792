namespace Belrorex.Loft.Fhir;

/// <summary>
/// Checks the health of a FHIR R4 endpoint by probing each configured resource
/// with a lightweight _summary=count query.
/// </summary>
public interface IFhirEndpointHealthChecker
{
    /// <summary>
    /// Checks the health of a FHIR endpoint by probing every configured resource type.
    /// </summary>
    /// <param name="endpoint">The endpoint options (URL, auth mode, resources).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Per-resource and overall health result.</returns>
    Task<FhirHealthCheckResult> CheckHealthAsync(
        FhirEndpointOptions endpoint, CancellationToken ct = default);
}
