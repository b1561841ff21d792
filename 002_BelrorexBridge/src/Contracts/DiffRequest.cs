/*
 * Request body for comparing two messages, with an optional standard and a list of fields to skip.
 */
namespace Belrorex.Bridge.Contracts;

public record DiffRequest
{
    public required string        LeftMessage   { get; init; }
    public required string        RightMessage  { get; init; }
    public          string?       Standard      { get; init; }
    public          List<string>? IgnoredFields { get; init; }
}
