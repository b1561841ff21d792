using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// A role grant as the admin routes return it; Role is the LoftRole name.
/// </summary>
public record RoleAssignmentResponse
{
    public Guid     Id               { get; init; }
    public Guid     UserId           { get; init; }
    public Guid     OrgId            { get; init; }
    public string   Role             { get; init; } = "";
    public Guid?    ScopeInterfaceId { get; init; }
    public Guid?    AssignedBy       { get; init; }
    public DateTime CreatedAt        { get; init; }

    public static RoleAssignmentResponse From(RoleAssignment a) => new()
    {
        Id               = a.Id,
        UserId           = a.UserId,
        OrgId            = a.OrgId,
        Role             = a.Role.ToString(),
        ScopeInterfaceId = a.ScopeInterfaceId,
        AssignedBy       = a.AssignedBy,
        CreatedAt        = a.CreatedAt,
    };
}
