/*
 * Defines saved-view visibility and the storage contract for alert saved views. Every call is
 * scoped by a workspace id. Listing, reading, updating and deleting take the viewer's id, while
 * creation takes the owner's id instead.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Alerts.Investigation;

public enum AlertSavedViewVisibility
{
    /// <summary>
    /// Private is value 0, so a default visibility is Private rather than Shared.
    /// </summary>
    Private,
    Shared
}

public interface IAlertSavedViewRepository
{
    Task<Result<IReadOnlyList<AlertSavedView>>> ListAsync(string workspaceId, string viewerId, CancellationToken cancellationToken = default);
    Task<Result<AlertSavedView>> GetAsync(string workspaceId, string viewerId, Guid viewId, CancellationToken cancellationToken = default);
    Task<Result<AlertSavedView>> CreateAsync(string workspaceId, string ownerId, AlertSavedViewDraft draft, CancellationToken cancellationToken = default);
    Task<Result<AlertSavedView>> UpdateAsync(string workspaceId, string viewerId, Guid viewId, AlertSavedViewDraft draft, CancellationToken cancellationToken = default);
    Task<Result<AlertSavedView>> DeleteAsync(string workspaceId, string viewerId, Guid viewId, CancellationToken cancellationToken = default);
}
