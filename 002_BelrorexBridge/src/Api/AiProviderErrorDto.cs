/*
 * Captures one AI provider error: provider name, message and when it occurred.
 */
namespace Belrorex.Bridge.Api;

public record AiProviderErrorDto
{
    public required string Provider { get; init; }

    public required string Message { get; init; }

    public required DateTimeOffset OccurredAt { get; init; }
}
