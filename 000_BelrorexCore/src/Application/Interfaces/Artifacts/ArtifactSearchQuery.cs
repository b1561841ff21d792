namespace Belrorex.Core.Application.Interfaces.Artifacts;

/// <summary>
/// An artifact search: free text and exact filters (case ignored), all optional, and how many
/// items to return.
/// </summary>
public sealed record ArtifactSearchQuery
{
    /// <summary>Text matched inside an artifact's id, name, title, description, vendor or message type.</summary>
    public string? Query { get; init; }

    /// <summary><c>scenario</c>, <c>vendor-profile</c>, <c>data-package</c> or <c>recipe</c>.</summary>
    public string? Kind { get; init; }

    public string? Vendor { get; init; }

    public string? Standard { get; init; }

    public string? MessageType { get; init; }

    public bool InstalledOnly { get; init; }

    /// <summary>Only artifacts that can be installed and are not yet.</summary>
    public bool AvailableOnly { get; init; }

    public int Limit { get; init; } = 20;
}
