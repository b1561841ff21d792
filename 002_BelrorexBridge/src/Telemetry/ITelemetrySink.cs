namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Where scrubbed first-party telemetry events are handed for forwarding.
/// </summary>
public interface ITelemetrySink
{
    /// <summary>True when events handed to the sink are forwarded somewhere.</summary>
    bool ForwardingConfigured { get; }

    /// <summary>Hands an event to the sink.</summary>
    Task SendAsync(string distinctId, BelrorexTelemetryEvent evt, CancellationToken cancellationToken = default);
}
