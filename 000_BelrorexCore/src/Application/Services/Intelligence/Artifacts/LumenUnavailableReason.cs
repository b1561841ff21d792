namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>Why a tool could not produce a result, and what would make it possible.</summary>
public sealed record LumenUnavailableReason
{
    public string Code { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string? Remedy { get; init; }
}
