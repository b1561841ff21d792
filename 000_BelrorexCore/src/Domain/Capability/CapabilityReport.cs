namespace Belrorex.Core.Domain.Capability;

/// <summary>The standard × version matrix of what the engine generates and validates.</summary>
public sealed record CapabilityReport
{
    public DateTimeOffset GeneratedAt { get; init; }

    public IReadOnlyList<CapabilityCell> Cells { get; init; } = [];

    public IReadOnlyList<ValidateCapabilityCell> ValidateCells { get; init; } = [];
}
