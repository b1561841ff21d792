namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Body of POST /loft/admin/workspaces.
/// </summary>
public record CreateWorkspaceRequest
{
    public string  Name        { get; init; } = "";
    public string? Description { get; init; }
}
