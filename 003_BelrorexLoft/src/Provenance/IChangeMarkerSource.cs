namespace Belrorex.Loft.Provenance;

/// <summary>
/// Change marker fan-out contract. Each source reads only its own persisted truth
/// and reports the changes it has observed.
/// </summary>
public interface IChangeMarkerSource
{
    /// <summary>
    /// Stable human-readable source name, used to tell which source faulted
    /// during collection.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Collects observations over the full known history; the attribution service
    /// filters to the correlation window. Timestamps may be UTC or Local — the
    /// attribution service normalizes to UTC at its boundary.
    /// </summary>
    Task<IReadOnlyList<ChangeObservation>> CollectAsync(DateTime nowUtc, CancellationToken ct = default);
}
