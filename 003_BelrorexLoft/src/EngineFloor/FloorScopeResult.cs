/*
 * Outcome of a scope check: either admitted with an empty refusal list, or not admitted with the
 * refusals that explain why.
 */
namespace Belrorex.Loft.EngineFloor;

public sealed record FloorScopeResult(
    bool Admitted,
    IReadOnlyList<FloorRefusal> Refusals)
{
    public static FloorScopeResult Admit() =>
        new(true, Array.Empty<FloorRefusal>());

    /// <summary>
    /// Lets a caller such as AdmitPath report several failed checks together instead of only the
    /// first.
    /// </summary>
    public static FloorScopeResult Refuse(IReadOnlyList<FloorRefusal> refusals) =>
        new(false, refusals);

    public static FloorScopeResult Refuse(
        string subject,
        FloorRefusalReason reason,
        string message) =>
        new(
            false,
            new[]
            {
                new FloorRefusal(subject, reason, message)
            });
}
