namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>How a capability appears on one surface: its name there when available, else the reason it is not.</summary>
public sealed record LumenCapabilityProjection
{
    public LumenProjectionSurface Surface { get; init; }
    public LumenProjectionState State { get; init; }
    public string? Name { get; init; }
    public string? Reason { get; init; }
}
