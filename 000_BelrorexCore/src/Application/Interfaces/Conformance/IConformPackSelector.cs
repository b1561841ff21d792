using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Core.Application.Interfaces.Conformance;

/// <summary>The conformance packs this build ships, and the rule for committing one.</summary>
public interface IConformPackSelector
{
    /// <summary>Every pack version shipped.</summary>
    Task<IReadOnlyList<ConformPackOption>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Selects a suite (<c>suite</c> for its newest version in effect, or <c>suite@version</c>)
    /// at <paramref name="now"/>. Fails with <c>CONFORM_PACK_UNKNOWN</c> for an unknown suite or
    /// version and <c>CONFORM_PACK_NOT_ACCEPTED</c> for a version that cannot be committed.
    /// </summary>
    Task<Result<ConformPackSelection>> SelectAsync(
        string suiteId,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);
}
