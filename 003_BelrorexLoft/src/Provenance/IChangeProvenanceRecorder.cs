/*
 * Contract for turning one change observation into a recorded change marker.
 */
namespace Belrorex.Loft.Provenance;

public interface IChangeProvenanceRecorder
{
    Task<ChangeMarker> ObserveAsync(
        ChangeObservation observation,
        CancellationToken ct = default);
}
