namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Loft application roles evaluated by the RBAC service.
/// Roles are ordered by increasing privilege.
/// </summary>
public enum LoftRole
{
    /// <summary>
    /// Read-only access. Can observe dashboards and exports but cannot invoke tools.
    /// </summary>
    Viewer = 0,

    /// <summary>
    /// Can invoke safe Lumen tools and view operational dashboards.
    /// </summary>
    Operator = 1,

    /// <summary>
    /// Can invoke powerful tools (schema authoring, explain, ledger queries).
    /// </summary>
    Editor = 2,

    /// <summary>
    /// Full administrative control. Can manage orgs, workspaces, RBAC, and SLA.
    /// </summary>
    Admin = 3
}
