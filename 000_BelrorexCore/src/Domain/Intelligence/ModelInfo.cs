namespace Belrorex.Core.Domain.Intelligence;

/// <summary>An installed on-device model, as the runtime reports it after a pull.</summary>
public sealed record ModelInfo
{
    public required string Id { get; init; }
    public required string Tag { get; init; }
    public required string Runtime { get; init; }
    public long SizeBytes { get; init; }

    /// <summary>True once the runtime has loaded the model and answers with it.</summary>
    public bool Active { get; init; }
}
