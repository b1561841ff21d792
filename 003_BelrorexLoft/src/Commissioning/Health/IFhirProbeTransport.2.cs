namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// The single network door every read probe shares (T-226). One transport makes
/// "read-only" a property of the layer rather than of each probe.
/// </summary>
public interface IFhirProbeTransport
{
    /// <summary>
    /// All probes go through this one method, a GET, which is what keeps a pass read-only.
    /// </summary>
    Task<FhirProbeResponse> GetAsync(FhirProbeRequest request, CancellationToken ct = default);
}
