namespace Belrorex.Loft.Fhir;

/// <summary>
/// Overall status of a FHIR endpoint health check.
/// </summary>
public enum FhirEndpointStatus
{
    /// <summary>All resources reachable and responding normally.</summary>
    Healthy,

    /// <summary>One or more resources failed but not all.</summary>
    Degraded,

    /// <summary>Endpoint is unreachable or all critical resources are failing.</summary>
    Unreachable
}
