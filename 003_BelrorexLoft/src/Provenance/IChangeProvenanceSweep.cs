/*
 * Contract for one provenance sweep, evaluated at a UTC instant that the caller supplies.
 */
namespace Belrorex.Loft.Provenance;

public interface IChangeProvenanceSweep
{
    Task<ChangeProvenanceSweepResult> SweepAsync(DateTime nowUtc, CancellationToken ct = default);
}
