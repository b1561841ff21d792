namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Forwards a VIN-sidecar event batch to the telemetry upstream byte for byte.
/// </summary>
public interface IVinBatchEgress
{
    /// <summary>Forwards <paramref name="payload"/> with its content encoding (null for none).</summary>
    Task<VinEgressDisposition> ForwardAsync(byte[] payload, string? contentEncoding, CancellationToken cancellationToken = default);
}
