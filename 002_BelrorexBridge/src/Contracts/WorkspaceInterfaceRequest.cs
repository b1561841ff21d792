/*
 * Input record that carries a single interface id for workspace operations.
 */
namespace Belrorex.Bridge.Contracts;

public record WorkspaceInterfaceRequest
{
    public Guid InterfaceId { get; init; }
}
