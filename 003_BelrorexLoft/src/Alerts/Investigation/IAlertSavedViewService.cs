using Belrorex.Core;

namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// Authorizes and persists named alert-queue views. Implementations must
/// derive the workspace and acting identity from trusted host context; request
/// bodies must never be able to choose either value.
/// </summary>
public interface IAlertSavedViewService
{
    Task<Result<IReadOnlyList<AlertSavedView>>> ListAsync(string workspaceId, string actorId, CancellationToken cancellationToken = default);
    Task<Result<AlertSavedView>> CreateAsync(string workspaceId, string actorId, AlertSavedViewDraft draft, CancellationToken cancellationToken = default);
    /// <summary>
    /// workspaceId and actorId both come from host context; values in the request body are never
    /// used.
    /// </summary>
    Task<Result<AlertSavedView>> UpdateAsync(string workspaceId, string actorId, Guid viewId, AlertSavedViewDraft draft, CancellationToken cancellationToken = default);
    Task<Result<AlertSavedView>> DeleteAsync(string workspaceId, string actorId, Guid viewId, CancellationToken cancellationToken = default);
}
