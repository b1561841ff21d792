namespace Belrorex.Core.Domain.Intelligence;

/// <summary>The on-device model that suits this machine, and why; <see cref="ModelId"/> is null when none fits.</summary>
public sealed record OnDeviceRecommendation
{
    public string? ModelId { get; init; }
    public double TotalMemoryGb { get; init; }
    public string Reason { get; init; } = string.Empty;
}
