/*
 * Request body for setting a lock's value, with an optional reason.
 */
namespace Belrorex.Bridge.Contracts;

public record SetLockValueRequest
{
    public required string  Value  { get; init; }
    public          string? Reason { get; init; }
}
