using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Core.Application.Interfaces.Conformance;

/// <summary>Keeps conformance projects, one document each.</summary>
public interface IConformProjectStore
{
    /// <summary>The ids of every stored project.</summary>
    Task<Result<IReadOnlyList<string>>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads one project. Fails with <c>CONFORM_PROJECT_NOT_FOUND</c>, <c>CONFORM_PROJECT_CORRUPT</c>,
    /// <c>CONFORM_PROJECT_SCHEMA_MISSING</c>, <c>CONFORM_PROJECT_SCHEMA_TOO_NEW</c> or
    /// <c>CONFORM_PROJECT_SCHEMA_UNSUPPORTED</c>.
    /// </summary>
    Task<Result<ConformProject>> LoadAsync(string projectId, CancellationToken cancellationToken = default);

    /// <summary>Saves (creates or replaces) a project. Fails with <c>CONFORM_PROJECT_INVALID</c> for an unusable id or name.</summary>
    Task<Result> SaveAsync(ConformProject project, CancellationToken cancellationToken = default);

    /// <summary>Deletes a project; the value says whether one was there.</summary>
    Task<Result<bool>> DeleteAsync(string projectId, CancellationToken cancellationToken = default);
}
