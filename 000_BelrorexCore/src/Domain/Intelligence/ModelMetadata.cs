namespace Belrorex.Core.Domain.Intelligence;

/// <summary>A model that can be installed on this machine: its id, the runtime that serves it and its needs.</summary>
public sealed record ModelMetadata
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>The runtime that serves the model (e.g. <c>ollama</c>).</summary>
    public required string Runtime { get; init; }

    /// <summary>The tag the runtime pulls the model by.</summary>
    public required string Tag { get; init; }
    public long SizeBytes { get; init; }
    public int MinimumRamGb { get; init; }
    public int ContextTokens { get; init; }
}
