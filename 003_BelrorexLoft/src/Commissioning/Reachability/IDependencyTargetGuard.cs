using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>Validates a dependency's target and resolves its host and port.</summary>
public interface IDependencyTargetGuard
{
    /// <summary>
    /// Validation comes before ResolveHostPort; a failed Result is the refusal, with typed reasons
    /// and no raw target.
    /// </summary>
    Result<LoftDependency> Validate(LoftDependency dependency);

    Result<DependencyHostPort> ResolveHostPort(LoftDependency dependency);
}
