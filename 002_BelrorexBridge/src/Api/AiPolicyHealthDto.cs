/*
 * Reports whether an AI policy is present or invalid, with optional source path, hash and error.
 */
namespace Belrorex.Bridge.Api;

public record AiPolicyHealthDto
{
    public required bool Present { get; init; }

    public string? SourcePath { get; init; }

    public string? ContentHash { get; init; }

    public required bool Invalid { get; init; }

    public AiPolicyErrorDto? Error { get; init; }
}
