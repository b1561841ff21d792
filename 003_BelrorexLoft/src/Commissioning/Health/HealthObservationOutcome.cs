using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// What one read probe observed about one commissioned fact.
/// </summary>
public enum HealthObservationOutcome
{
    /// <summary>
    /// NotObservable is a third state, not a kind of Drifted; a probe that could not speak must
    /// land here.
    /// </summary>
    Holding = 0,
    Drifted = 1,
    NotObservable = 2
}
