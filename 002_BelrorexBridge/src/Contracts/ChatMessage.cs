namespace Belrorex.Bridge.Contracts;

/// <summary>
/// One message in the AI chat conversation. Roles: "user" | "assistant" | "system".
/// </summary>
public record ChatMessage
{
    /// <summary>"user", "assistant", or "system".</summary>
    public string Role { get; init; } = "user";
    /// <summary>Message body. Markdown-friendly — short prose with code blocks.</summary>
    public string Content { get; init; } = string.Empty;
}
