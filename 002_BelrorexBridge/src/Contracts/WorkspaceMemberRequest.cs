/*
 * Input record that carries a single user id for workspace membership operations.
 */
namespace Belrorex.Bridge.Contracts;

public record WorkspaceMemberRequest
{
    public Guid UserId { get; init; }
}
