namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Observes ONLY a commission's own approved, sanitized endpoints and metadata
/// surfaces, exactly those the commission records. A probe reads exactly the
/// commission context and never follows a redirect into an uncommissioned
/// endpoint.
///
/// <para>
/// A successful observation is never authority: it is evidence the sweep
/// compares against the commissioned expectation, and a changed observation is
/// a finding rather than a rewrite of the commission.
/// </para>
/// </summary>
public interface IEndpointMetadataProbe
{
    /// <summary>
    /// nowUtc is supplied by the caller so that observation timestamps are reproducible.
    /// </summary>
    Task<EndpointMetadataObservation> ObserveAsync(
        LoftCommission commission,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default);
}
