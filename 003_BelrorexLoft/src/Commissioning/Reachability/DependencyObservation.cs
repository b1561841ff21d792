/*
 * Records the outcome of one reachability attempt against a declared dependency. Four factories
 * each fix the Reachability value and fill only the fields that belong to it: latency and an
 * optional signature for Reachable, a detail for Unreachable and AuthenticationFailed, and a limit
 * code plus detail for NotObserved. Each factory copies the dependency's id and kind, takes the
 * digest from ScopeDigest and stamps the time the caller passes in.
 */
namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>Audit-safe output of one reachability attempt.</summary>
public sealed record DependencyObservation
{
    public required string DependencyId { get; init; }
    public required LoftDependencyKind Kind { get; init; }
    /// <summary>
    /// Nullable in the type, though each factory sets it from the dependency's ScopeDigest.
    /// </summary>
    public string? DeclarationDigest { get; init; }
    public required DependencyReachability Reachability { get; init; }
    public required DateTimeOffset ObservedAtUtc { get; init; }
    /// <summary>
    /// Only Up can set this, and even there it defaults to null.
    /// </summary>
    public string? Signature { get; init; }
    public string? Detail { get; init; }
    /// <summary>
    /// Set only by Up; it stays null for the other three outcomes.
    /// </summary>
    public int? LatencyMs { get; init; }
    /// <summary>
    /// Set only when Reachability is NotObserved; distinguishes "this observed class
    /// could not reach the single declared replica" from any reachability fact.
    /// </summary>
    public string? LimitCode { get; init; }

    /// <summary>
    /// The timestamp comes from the caller rather than a clock read here, so callers control which
    /// instant is recorded.
    /// </summary>
    public static DependencyObservation Up(LoftDependency dependency, DateTimeOffset nowUtc, int latencyMs, string? signature = null)
        => new()
        {
            DependencyId = dependency.DependencyId,
            Kind = dependency.Kind,
            Reachability = DependencyReachability.Reachable,
            DeclarationDigest = dependency.ScopeDigest(),
            ObservedAtUtc = nowUtc,
            LatencyMs = latencyMs,
            Signature = signature
        };

    public static DependencyObservation Down(LoftDependency dependency, DateTimeOffset nowUtc, string detail)
        => new()
        {
            DependencyId = dependency.DependencyId,
            Kind = dependency.Kind,
            Reachability = DependencyReachability.Unreachable,
            DeclarationDigest = dependency.ScopeDigest(),
            ObservedAtUtc = nowUtc,
            Detail = detail
        };

    public static DependencyObservation Unauthenticated(LoftDependency dependency, DateTimeOffset nowUtc, string detail)
        => new()
        {
            DependencyId = dependency.DependencyId,
            Kind = dependency.Kind,
            Reachability = DependencyReachability.AuthenticationFailed,
            DeclarationDigest = dependency.ScopeDigest(),
            ObservedAtUtc = nowUtc,
            Detail = detail
        };

    /// <summary>
    /// This is the only factory that sets LimitCode, which keeps the property's stated rule.
    /// </summary>
    public static DependencyObservation NotObserved(LoftDependency dependency, DateTimeOffset nowUtc, string limitCode, string detail)
        => new()
        {
            DependencyId = dependency.DependencyId,
            Kind = dependency.Kind,
            Reachability = DependencyReachability.NotObserved,
            DeclarationDigest = dependency.ScopeDigest(),
            ObservedAtUtc = nowUtc,
            LimitCode = limitCode,
            Detail = detail
        };
}
