namespace Belrorex.Core.Application.Interfaces.Data;

/// <summary>A named collection of data packages installed together.</summary>
public sealed record BundleInfo
{
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public string? Description { get; init; }

    public required string License { get; init; }

    public IReadOnlyList<string> Packages { get; init; } = [];
}
