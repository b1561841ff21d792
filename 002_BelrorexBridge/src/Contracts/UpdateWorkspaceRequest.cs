/*
 * Input record for editing a workspace; both fields are nullable strings.
 */
namespace Belrorex.Bridge.Contracts;

public record UpdateWorkspaceRequest
{
    public string? Name        { get; init; }
    public string? Description { get; init; }
}
