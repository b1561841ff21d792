/*
 * Pairs a file path with an error message, both required.
 */
namespace Belrorex.Bridge.Api;

public record AiPolicyErrorDto
{
    public required string FilePath { get; init; }

    public required string Message { get; init; }
}
