namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Reply of the context-aware AI assistant chat (<c>POST /ai/chat</c>): the answer and what it cost.
/// </summary>
public record ChatResponse
{
    public required string Response { get; init; }

    public int TokensUsed { get; init; }

    public string? ProviderId { get; init; }

    public string? ModelId { get; init; }

    public long ProcessingTimeMs { get; init; }
}
