using Microsoft.Extensions.Logging;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Telemetry;

public readonly record struct TelemetryEmitRequest(
    string DistinctId,
    SubscriptionTier Tier,
    bool? UserOptIn,
    BelrorexTelemetryEvent Event);

/// <summary>
/// Gates run in a fixed order, and each failure returns a disposition instead of throwing: org
/// veto, consent, paid-value ID check, scrub, sink check, send.
/// </summary>
public sealed class BridgeTelemetryEgress : IBridgeTelemetryEgress
{
    private readonly ITelemetryConsentResolver _consent;
    private readonly ITelemetrySink _sink;
    private readonly ILogger<BridgeTelemetryEgress> _logger;
    /// <summary>
    /// Optional; when absent no org veto applies and consent alone decides.
    /// </summary>
    private readonly IOrgPolicyResolver? _orgPolicy;

    public BridgeTelemetryEgress(
        ITelemetryConsentResolver consent,
        ITelemetrySink sink,
        ILogger<BridgeTelemetryEgress> logger,
        IOrgPolicyResolver? orgPolicy = null)
    {
        _consent = consent;
        _sink = sink;
        _logger = logger;
        _orgPolicy = orgPolicy;
    }

    public async Task<TelemetryEgressDisposition> EmitAsync(
        TelemetryEmitRequest request,
        CancellationToken cancellationToken = default)
    {
        // An org policy of "none" is an absolute veto; only the explicit
        // "none" value blocks egress here.
        if (_orgPolicy?.Resolve().Policy.TelemetryMaxConsent == "none")
            return TelemetryEgressDisposition.DroppedNoConsent;

        // Consent gate: the resolver decides from tier, user opt-in and
        // whether a sink is configured.
        var consentInputs = new TelemetryConsentInputs(
            Tier: request.Tier,
            UserOptIn: request.UserOptIn,
            SinkConfigured: _sink.ForwardingConfigured);

        if (!_consent.IsEnabled(consentInputs))
            return TelemetryEgressDisposition.DroppedNoConsent;

        // Paid-value events require the distinct_id to be a valid non-PHI
        // belrorex_user_id UUID. Non-UUID distinct_ids drop before scrubbing.
        if (PaidValueEventContract.IsPaidValueEvent(request.Event.Name)
            && !Guid.TryParse(request.DistinctId, out _))
        {
            // A null or non-GUID DistinctId lands here; Guid.TryParse also accepts braced and
            // unhyphenated forms.
            return TelemetryEgressDisposition.DroppedScrub;
        }

        // No-PHI floor — scrub before forwarding. Past this point only safe
        // anonymized fields leave the bridge.
        var scrubbed = TelemetryScrubber.Scrub(request.Event);
        if (!scrubbed.IsSafe)
        {
            _logger.LogDebug(
                "Telemetry event dropped by no-PHI scrub: {Reason}", scrubbed.Reason);
            return TelemetryEgressDisposition.DroppedScrub;
        }

        // Checked after the scrub, so an unsafe event reports DroppedScrub even when no sink is
        // configured.
        if (!_sink.ForwardingConfigured)
            return TelemetryEgressDisposition.DroppedNoSink;

        // A sink must never fail the caller, so a send failure is logged
        // and the event dropped.
        try
        {
            await _sink.SendAsync(request.DistinctId, scrubbed.Event, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Telemetry sink send failed; event dropped");
            // The catch also takes OperationCanceledException, so a cancelled send reports
            // SendFailed rather than propagating.
            return TelemetryEgressDisposition.SendFailed;
        }

        return TelemetryEgressDisposition.Forwarded;
    }
}
