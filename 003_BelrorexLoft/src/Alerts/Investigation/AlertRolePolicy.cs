using Belrorex.Core;

namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// The default role → capability mapping. It is strictly ascending: every
/// capability a role holds is still held by every higher role (nothing
/// privilege-forming ever moves down a rank). Authorization is always consulted
/// in the request path — the UI may hide or disable an action, but the server
/// is the authority.
/// </summary>
public sealed class DefaultAlertRolePolicy : IAlertRolePolicy
{
    /// <summary>
    /// Each higher role is built by concatenating onto the one below, which keeps the ascending
    /// rule true.
    /// </summary>
    private static readonly IReadOnlyList<AlertCapability> ViewerCapabilities = new[]
    {
        AlertCapability.ViewAlerts,
    };

    private static readonly IReadOnlyList<AlertCapability> OperatorCapabilities = new[]
    {
        AlertCapability.ViewAlerts,
        AlertCapability.RevealEvidence,
        AlertCapability.Acknowledge,
        AlertCapability.Assign,
        AlertCapability.ChangeStatus,
        AlertCapability.AddNote,
        AlertCapability.BulkOperate,
    };

    private static readonly IReadOnlyList<AlertCapability> EditorCapabilities =
        OperatorCapabilities.Concat(new[] { AlertCapability.CreateSilence, AlertCapability.Resolve }).ToArray();

    private static readonly IReadOnlyList<AlertCapability> AdminCapabilities =
        EditorCapabilities.Concat(new[] { AlertCapability.ManageSharedViews }).ToArray();

    public IReadOnlyList<AlertCapability> CapabilitiesFor(AlertRole role) => role switch
    {
        AlertRole.Viewer => ViewerCapabilities,
        AlertRole.Operator => OperatorCapabilities,
        AlertRole.Editor => EditorCapabilities,
        AlertRole.Admin => AdminCapabilities,
        _ => ViewerCapabilities,
    };

    public bool IsAllowed(AlertRole role, AlertCapability capability)
        => CapabilitiesFor(role).Contains(capability);

    public AlertRole? ParseRole(string? role)
        => Enum.TryParse<AlertRole>(role?.Trim(), true, out var parsed) ? parsed : null;
}

/// <summary>
/// The single server-side authorization seam for the investigation core. Every
/// protected operation calls <see cref="Evaluate"/> in its request path; there
/// is no client-only authority.
/// </summary>
public static class AlertAuthorization
{
    /// <summary>
    /// Stable prefix on a failed check's message, used by the HTTP host to
    /// map the failure to 403.
    /// </summary>
    public const string ForbiddenPrefix = "forbidden:";

    /// <summary>
    /// Checks <paramref name="member"/> against <paramref name="capability"/>
    /// under <paramref name="policy"/>. On success the result carries the
    /// actor's parsed role; on failure it carries a <see cref="ForbiddenPrefix"/>
    /// message naming the actor, the workspace, and the missing capability.
    /// </summary>
    public static Result<AlertRole> Evaluate(
        AlertWorkspaceMember? member,
        IAlertRolePolicy policy,
        AlertCapability capability,
        string workspaceId,
        string actorId)
    {
        // A non-member is refused before the role is looked at, so the role policy is never
        // consulted for outsiders.
        if (member is null)
        {
            return Result<AlertRole>.Failure(
                $"{ForbiddenPrefix} '{actorId}' is not a member of workspace '{workspaceId}'.");
        }

        var role = policy.ParseRole(member.Role);
        // An unknown role is refused outright rather than treated as Viewer.
        if (role is null)
        {
            return Result<AlertRole>.Failure(
                $"{ForbiddenPrefix} member '{actorId}' has an unrecognized role '{member.Role}'.");
        }

        if (!policy.IsAllowed(role.Value, capability))
        {
            return Result<AlertRole>.Failure(
                $"{ForbiddenPrefix} role '{role.Value}' may not {capability}.");
        }

        return Result<AlertRole>.Success(role.Value);
    }
}
