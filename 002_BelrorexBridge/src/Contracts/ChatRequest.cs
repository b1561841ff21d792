namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Request contract for the context-aware AI assistant chat (<c>POST /ai/chat</c>).
/// </summary>
public record ChatRequest
{
    /// <summary>Conversation history. The last entry is treated as the user's new prompt.</summary>
    public IReadOnlyList<ChatMessage> Messages { get; init; } = Array.Empty<ChatMessage>();

    /// <summary>
    /// Rich per-turn context. Older clients populate only the flat <see cref="ChatContext"/>
    /// fields, which still work; new clients populate <see cref="AmbientContext"/>, <see cref="PaneContextPayload"/>
    /// and <see cref="PinPayload"/> arrays for high-quality replies.
    /// </summary>
    public ChatContext? Context { get; init; }

    /// <summary>
    /// Optional visible response mode: "ask" or "explain".
    /// </summary>
    public string? Posture { get; init; }
}
