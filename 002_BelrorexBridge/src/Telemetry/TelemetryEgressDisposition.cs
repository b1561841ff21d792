namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// What became of a telemetry event handed to <see cref="IBridgeTelemetryEgress"/>.
/// </summary>
public enum TelemetryEgressDisposition
{
    /// <summary>Handed to the sink.</summary>
    Forwarded,

    /// <summary>Dropped: no consent (or the org policy forbids telemetry).</summary>
    DroppedNoConsent,

    /// <summary>Dropped by the no-PHI scrub.</summary>
    DroppedScrub,

    /// <summary>Dropped: no sink forwards events.</summary>
    DroppedNoSink,

    /// <summary>The sink failed to take the event.</summary>
    SendFailed,
}
