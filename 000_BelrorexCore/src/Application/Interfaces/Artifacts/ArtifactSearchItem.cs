namespace Belrorex.Core.Application.Interfaces.Artifacts;

/// <summary>One artifact found: what it is, where it comes from, and whether and how it installs.</summary>
public sealed record ArtifactSearchItem
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Kind { get; init; }

    public string? Title { get; init; }

    public string? Description { get; init; }

    public string? Vendor { get; init; }

    public string? Standard { get; init; }

    public string? MessageType { get; init; }

    /// <summary>Where it is listed: <c>catalog</c>, <c>vendor-profiles</c>, <c>data-packages</c> or <c>recipe-store</c>.</summary>
    public required string Source { get; init; }

    public bool Installed { get; init; }

    /// <summary>The command that installs it; null when it is installed or built in.</summary>
    public string? InstallCommand { get; init; }

    /// <summary>The recipe an installed recipe was forked from.</summary>
    public string? ForkedFrom { get; init; }
}

/// <summary>The items of a search (at most its limit), how many matched, and whether some were left off.</summary>
public sealed record ArtifactSearchResult(IReadOnlyList<ArtifactSearchItem> Items, int Total, bool Truncated);
