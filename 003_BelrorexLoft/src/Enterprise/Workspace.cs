namespace Belrorex.Loft.Enterprise;

/// <summary>
/// A named group of users and interfaces within an organization.
/// </summary>
public record Workspace
{
    public Guid Id { get; init; }
    public Guid OrgId { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public Guid CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }

    /// <summary>
    /// Filled from the workspace_members link table when a single workspace is read; empty otherwise.
    /// </summary>
    public IReadOnlyList<Guid> MemberIds { get; init; } = [];

    /// <summary>
    /// Filled from the workspace_interfaces link table when a single workspace is read; empty otherwise.
    /// </summary>
    public IReadOnlyList<Guid> InterfaceIds { get; init; } = [];
}
