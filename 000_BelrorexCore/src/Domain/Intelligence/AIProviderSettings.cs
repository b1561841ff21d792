namespace Belrorex.Core.Domain.Intelligence;

/// <summary>Connection settings of one AI provider (an OpenAI-compatible chat-completions server).</summary>
public sealed record AIProviderSettings
{
    /// <summary>Base address of the provider, e.g. <c>http://127.0.0.1:8089</c>.</summary>
    public string? Endpoint { get; init; }

    /// <summary>Bearer key sent with each request; null sends none.</summary>
    public string? ApiKey { get; init; }

    /// <summary>Model name sent with each request.</summary>
    public string? Model { get; init; }

    /// <summary>Where the operator declared the provider to run; null when not declared.</summary>
    public NetworkLocus? DeclaredLocus { get; init; }

    /// <summary>Whether the provider may stream answers (server-sent events).</summary>
    public bool Streaming { get; init; } = true;

    /// <summary>Request timeout in seconds.</summary>
    public int TimeoutSeconds { get; init; } = 120;

    /// <summary>The last capability test of this provider; null when it was never tested.</summary>
    public CapabilityProbeRecord? CapabilityProbe { get; init; }
}
