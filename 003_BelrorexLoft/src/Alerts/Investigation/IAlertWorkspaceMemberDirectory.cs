using Belrorex.Core;

namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// Host-owned workspace membership lookup. Loft does not invent local users,
/// teams, or role records; absence must be treated as unavailable membership.
/// </summary>
public interface IAlertWorkspaceMemberDirectory
{
    /// <summary>
    /// Membership comes only from the host directory; Loft keeps no user store of its own to fall
    /// back on.
    /// </summary>
    Task<IReadOnlyList<AlertWorkspaceMember>> ListAsync(string workspaceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null means membership could not be established, and the caller must treat it as unavailable,
    /// not as a known non-member.
    /// </summary>
    Task<AlertWorkspaceMember?> FindMemberAsync(string workspaceId, string userId, CancellationToken cancellationToken = default);
}
