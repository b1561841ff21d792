namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// What became of a forwarded VIN-sidecar batch.
/// </summary>
public enum VinEgressDisposition
{
    /// <summary>The upstream accepted the batch.</summary>
    Forwarded,

    /// <summary>No upstream is configured; the batch was dropped.</summary>
    NotConfigured,

    /// <summary>The batch was empty; nothing was sent.</summary>
    EmptyPayload,

    /// <summary>The upstream refused the batch or could not be reached.</summary>
    UpstreamError,
}
