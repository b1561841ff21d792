using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;

namespace Belrorex.Core.Application.Interfaces.Conformance;

/// <summary>
/// Probes FHIR endpoints for conformance to an IG: one resource at a time, or a walk over every
/// entry the endpoint's CapabilityStatement declares.
/// </summary>
public interface IConformanceService
{
    /// <summary>
    /// Reads the endpoint's <c>/metadata</c> and one resource and checks the resource against the
    /// requested profile. Transport failures come back as error findings in the report.
    /// </summary>
    Task<ConformanceReport> ProbeAsync(ConformanceRequest request, CancellationToken cancellationToken = default);

    /// <summary>Walks the endpoint and collects every step into one report.</summary>
    Task<EndpointConformanceReport> ProbeEndpointAsync(
        EndpointProbeRequest request,
        WalkOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>Walks the endpoint, yielding each step as it happens and a summary last.</summary>
    IAsyncEnumerable<ConformanceWalkEvent> ProbeEndpointStreamAsync(
        EndpointProbeRequest request,
        WalkOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the endpoint's CapabilityStatement into one entry per declared resource profile.
    /// Fails with <c>CONFORM_METADATA_UNREADABLE</c> when it cannot be read.
    /// </summary>
    Task<Result<IReadOnlyList<CapabilityStatementEntry>>> GetCapabilityEntriesAsync(
        string endpoint,
        string? bearerToken,
        CancellationToken cancellationToken = default);
}
