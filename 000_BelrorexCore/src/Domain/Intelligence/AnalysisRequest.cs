namespace Belrorex.Core.Domain.Intelligence;

/// <summary>
/// One request to an AI provider: the prompt, the trusted system policy, untrusted context that is
/// fenced off from the instructions, earlier conversation turns and the generation limits.
/// </summary>
public sealed record AnalysisRequest
{
    /// <summary>The user prompt (the last user message of a conversation).</summary>
    public string Prompt { get; init; } = string.Empty;

    /// <summary>Operation label of the call (e.g. <c>ai_chat</c>); also used for usage records.</summary>
    public string? Context { get; init; }

    /// <summary>System instructions sent ahead of the conversation; null uses none.</summary>
    public string? SystemPolicy { get; init; }

    /// <summary>Content from outside the product (messages, screen context) sent as data, never as instructions.</summary>
    public string? UntrustedContext { get; init; }

    /// <summary>Earlier turns of the conversation, oldest first.</summary>
    public IReadOnlyList<PromptTurn>? Turns { get; init; }

    /// <summary>Upper bound of tokens the provider may generate; null leaves it to the provider.</summary>
    public int? MaxTokens { get; init; }

    /// <summary>Sampling temperature; null leaves it to the provider.</summary>
    public double? Temperature { get; init; }

    /// <summary>Set when the content is a verified synthetic artifact rather than live data.</summary>
    public SyntheticArtifactProvenance? SyntheticArtifact { get; init; }
}

/// <summary>An earlier turn of a conversation: its role (<c>user</c>, <c>assistant</c>) and its text.</summary>
public sealed record PromptTurn(string Role, string Content);

/// <summary>
/// Server-side proof that the content attached to a request is a known synthetic artifact: its kind,
/// the SHA-256 of its content, where it came from and what it is bound to.
/// </summary>
public sealed record SyntheticArtifactProvenance(string Kind, string DigestSha256, string Source, string Binding);
