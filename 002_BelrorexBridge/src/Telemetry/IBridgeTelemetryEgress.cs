namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// The gate every first-party telemetry event passes: consent, no-PHI scrub, then the sink.
/// </summary>
public interface IBridgeTelemetryEgress
{
    /// <summary>Checks and forwards one event; the disposition says what became of it.</summary>
    Task<TelemetryEgressDisposition> EmitAsync(TelemetryEmitRequest request, CancellationToken cancellationToken = default);
}
