/*
 * Gates saved alert views behind workspace membership and role capabilities before handing each
 * call to a repository. Every public operation first looks up the actor in the member directory
 * and evaluates a capability against the role policy. Private views need ViewAlerts, while shared
 * views also need ManageSharedViews. Update and delete load the stored view first so that its
 * current visibility drives the check. The local directory answers membership with one fixed Admin
 * member.
 */
namespace Belrorex.Loft.Alerts.Investigation;

using Belrorex.Core;

public sealed class AlertSavedViewService : IAlertSavedViewService
{
    private readonly IAlertSavedViewRepository _repository;
    private readonly IAlertWorkspaceMemberDirectory _members;
    private readonly IAlertRolePolicy _rolePolicy;


    /// <summary>
    /// Listing needs only ViewAlerts. The actorId is passed through, so which views come back for
    /// that actor is decided by the repository.
    /// </summary>
    public async Task<Result<IReadOnlyList<AlertSavedView>>> ListAsync(string workspaceId, string actorId, CancellationToken cancellationToken = default)
    {
        var authorized = await AuthorizeAsync(workspaceId, actorId, AlertCapability.ViewAlerts, cancellationToken);
        if (authorized.IsFailure)
        {
            // The failure is rebuilt from its message alone, because the authorization result and
            // the list result are different generic types.
            return Result<IReadOnlyList<AlertSavedView>>.Failure(authorized.Error.Message);
        }
        return await _repository.ListAsync(workspaceId, actorId, cancellationToken);
    }
    public AlertSavedViewService(IAlertSavedViewRepository repository, IAlertWorkspaceMemberDirectory members, IAlertRolePolicy rolePolicy)
    {
        _repository = repository;
        _members = members;
        _rolePolicy = rolePolicy;
    }

    public async Task<Result<AlertSavedView>> CreateAsync(string workspaceId, string actorId, AlertSavedViewDraft draft, CancellationToken cancellationToken = default)
    {
        var authorized = await AuthorizeWriteAsync(workspaceId, actorId, draft.Visibility, cancellationToken);
        return authorized.IsFailure
            ? Result<AlertSavedView>.Failure(authorized.Error.Message)
            : await _repository.CreateAsync(workspaceId, actorId, draft, cancellationToken);
    }

    /// <summary>
    /// Either the old or the new visibility being Shared triggers the extra check. For example, an
    /// existing Private view with a Shared draft needs ManageSharedViews, and so does making a
    /// Shared view Private.
    /// </summary>
    public async Task<Result<AlertSavedView>> UpdateAsync(string workspaceId, string actorId, Guid viewId, AlertSavedViewDraft draft, CancellationToken cancellationToken = default)
    {
        var authorized = await AuthorizeAsync(workspaceId, actorId, AlertCapability.ViewAlerts, cancellationToken);
        if (authorized.IsFailure) return Result<AlertSavedView>.Failure(authorized.Error.Message);

        var existing = await _repository.GetAsync(workspaceId, actorId, viewId, cancellationToken);
        // A repository failure, such as an unknown viewId, is returned unchanged, and no
        // visibility check runs.
        if (existing.IsFailure) return existing;
        if (existing.Value.Visibility == AlertSavedViewVisibility.Shared || draft.Visibility == AlertSavedViewVisibility.Shared)
        {
            var shared = await AuthorizeAsync(workspaceId, actorId, AlertCapability.ManageSharedViews, cancellationToken);
            if (shared.IsFailure) return Result<AlertSavedView>.Failure(shared.Error.Message);
        }
        return await _repository.UpdateAsync(workspaceId, actorId, viewId, draft, cancellationToken);
    }

    public async Task<Result<AlertSavedView>> DeleteAsync(string workspaceId, string actorId, Guid viewId, CancellationToken cancellationToken = default)
    {
        var authorized = await AuthorizeAsync(workspaceId, actorId, AlertCapability.ViewAlerts, cancellationToken);
        if (authorized.IsFailure) return Result<AlertSavedView>.Failure(authorized.Error.Message);
        var existing = await _repository.GetAsync(workspaceId, actorId, viewId, cancellationToken);
        if (existing.IsFailure) return existing;
        // Deletion is authorized against the stored visibility, since there is no draft.
        var write = await AuthorizeWriteAsync(workspaceId, actorId, existing.Value.Visibility, cancellationToken);
        return write.IsFailure ? Result<AlertSavedView>.Failure(write.Error.Message) : await _repository.DeleteAsync(workspaceId, actorId, viewId, cancellationToken);
    }

    /// <summary>
    /// Maps Shared to ManageSharedViews and every other visibility to ViewAlerts. Create and delete
    /// use this mapping, while update applies its own either-side rule.
    /// </summary>
    private Task<Result<AlertRole>> AuthorizeWriteAsync(string workspaceId, string actorId, AlertSavedViewVisibility visibility, CancellationToken cancellationToken) =>
        AuthorizeAsync(
            workspaceId,
            actorId,
            visibility == AlertSavedViewVisibility.Shared
                ? AlertCapability.ManageSharedViews
                : AlertCapability.ViewAlerts,
            cancellationToken);

    private async Task<Result<AlertRole>> AuthorizeAsync(string workspaceId, string actorId, AlertCapability capability, CancellationToken cancellationToken)
    {
        var member = await _members.FindMemberAsync(workspaceId, actorId, cancellationToken);
        // The member can be null when the directory has no match. It is passed to Evaluate as is,
        // so handling the absent member is left to Evaluate.
        return AlertAuthorization.Evaluate(member, _rolePolicy, capability, workspaceId, actorId);
    }
}

/// <summary>
/// Stands in for a real membership store with a single built-in member, whose display name is read
/// from the OS user name when the type initializes.
/// </summary>
public sealed class LocalAlertWorkspaceMemberDirectory : IAlertWorkspaceMemberDirectory
{
    private static readonly AlertWorkspaceMember LocalMember = new()
    {
        UserId = "local-operator",
        DisplayName = Environment.UserName,
        Email = "Local desktop operator",
        Role = "Admin"
    };

    /// <summary>
    /// The workspaceId is ignored, so every workspace reports the same one-member list.
    /// </summary>
    public Task<IReadOnlyList<AlertWorkspaceMember>> ListAsync(string workspaceId, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<AlertWorkspaceMember>>([LocalMember]);

    /// <summary>
    /// The comparison is ordinal and case-sensitive. Any other id, including a differently cased
    /// one, yields null.
    /// </summary>
    public Task<AlertWorkspaceMember?> FindMemberAsync(string workspaceId, string userId, CancellationToken cancellationToken = default) =>
        Task.FromResult(string.Equals(userId, LocalMember.UserId, StringComparison.Ordinal) ? LocalMember : null);
}
