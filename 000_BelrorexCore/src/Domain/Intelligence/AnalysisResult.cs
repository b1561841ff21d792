namespace Belrorex.Core.Domain.Intelligence;

/// <summary>The answer of an AI provider to one <see cref="AnalysisRequest"/>.</summary>
public sealed record AnalysisResult
{
    /// <summary>The generated text.</summary>
    public string Response { get; init; } = string.Empty;

    /// <summary>Tokens the provider reported for prompt and answer together.</summary>
    public int TokensUsed { get; init; }

    /// <summary>Id of the provider that answered.</summary>
    public string? ProviderId { get; init; }

    /// <summary>Model that answered, as the provider reported it.</summary>
    public string? ModelId { get; init; }

    /// <summary>Wall time of the call.</summary>
    public TimeSpan ProcessingTime { get; init; }
}
