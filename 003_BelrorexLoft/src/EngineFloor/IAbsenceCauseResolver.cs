namespace Belrorex.Loft.EngineFloor;

/// <summary>
/// Turns a directional finding into a cited, FIXED-order causal path: each step
/// DOWN is actively confirmed absent; the first step that is present AND in its
/// bad state is the cited central cause.
/// </summary>
public interface IAbsenceCauseResolver
{
    /// <summary>
    /// Walks steps in a fixed order; the first present step in a bad state is the cause.
    /// </summary>
    AbsenceResolution Resolve(AbsenceFinding finding, EngineFloorSnapshot snapshot, DateTimeOffset asOf);
}
