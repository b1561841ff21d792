namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Body of POST /loft/admin/roles. Role is a LoftRole name in any letter case; a null
/// ScopeInterfaceId grants the role org-wide.
/// </summary>
public record AssignRoleRequest
{
    public Guid    UserId           { get; init; }
    public string  Role             { get; init; } = "";
    public Guid?   ScopeInterfaceId { get; init; }
}
