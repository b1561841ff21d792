using System;
using System.Threading;
using System.Threading.Tasks;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>The one read a health probe may make against the partner.</summary>
public sealed record FhirProbeRequest(
    string BaseUrl,
    string RelativePath,
    TimeSpan Timeout,
    string? Authorization = null);

/// <summary>What a probe observed: a transport-level miss, or the partner's actual reply.</summary>
public sealed record FhirProbeResponse(
    bool Succeeded,
    int StatusCode,
    string? Body,
    TimeSpan Elapsed,
    string? FailureReason = null)
{
    /// <summary>
    /// True when the partner ANSWERED with a status but the response body itself was refused
    /// at admission or could not be read in full. This is NOT "no response": the evaluator must
    /// measure the answer as observed rather than bill it as an unobservable failure. Stays false
    /// for genuine non-responses (refused connection, timeout before any status arrived — every
    /// one of those leaves StatusCode 0).
    /// </summary>
    public bool BodyUnavailable { get; init; }
}

/// <summary>
/// The health module's single I/O seam: one bounded GET, nothing else.
/// </summary>
/// <remarks>
/// Invariants: the probe is ONE bounded GET against the commissioned partner's own read route —
/// it sends no payload, writes nothing, and must give up at or before
/// <see cref="FhirProbeRequest.Timeout"/>. A transport that cannot reach the partner reports
/// <see cref="FhirProbeResponse.Succeeded"/> false — an UNOBSERVABLE probe, never conformance
/// drift (a partner that cannot be asked is not one that answered wrongly).
/// </remarks>
public interface IFhirProbeTransport
{
    /// <summary>
    /// Implementations report a non-response as Succeeded false with StatusCode 0. An answer whose
    /// body was refused or cut short comes back with its status and BodyUnavailable true.
    /// Cancellation of ct itself is not a probe result; the HTTP implementation lets it propagate.
    /// </summary>
    Task<FhirProbeResponse> GetAsync(FhirProbeRequest request, CancellationToken ct = default);
}
