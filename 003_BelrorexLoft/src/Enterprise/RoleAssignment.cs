using System;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// An enterprise role grant: user U holds role R, scoped to org O
/// (and optionally one interface within it).
/// </summary>
public record RoleAssignment
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid OrgId { get; init; }
    public LoftRole Role { get; init; }
    /// <summary>
    /// Null leaves the grant org-wide; a value narrows it to that one interface.
    /// </summary>
    public Guid? ScopeInterfaceId { get; init; }
    public Guid? AssignedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}
