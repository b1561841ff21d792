using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Core.Application.Interfaces.Conformance;

/// <summary>Keeps deposited conform handoffs until one app claims them.</summary>
public interface IConformHandoffStore
{
    /// <summary>Stores a new handoff. Fails with <c>CONFORM_HANDOFF_INVALID</c> for an unusable one.</summary>
    Task<Result<ConformHandoff>> DepositAsync(ConformHandoff handoff, CancellationToken cancellationToken = default);

    /// <summary>The handoffs not yet claimed, oldest first.</summary>
    Task<Result<IReadOnlyList<ConformHandoff>>> ListPendingAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Claims a handoff, once. Fails with <c>CONFORM_HANDOFF_NOT_FOUND</c> or
    /// <c>CONFORM_HANDOFF_ALREADY_CLAIMED</c>.
    /// </summary>
    Task<Result<ConformHandoff>> ClaimAsync(string handoffId, CancellationToken cancellationToken = default);

    /// <summary>Returns a claimed handoff to the pending ones, so an import that failed can be tried again.</summary>
    Task ReleaseAsync(string handoffId, CancellationToken cancellationToken = default);
}
