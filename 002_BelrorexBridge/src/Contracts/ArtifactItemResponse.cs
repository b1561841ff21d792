namespace Belrorex.Bridge.Contracts;

/// <summary>One artifact of a search.</summary>
public sealed record ArtifactItemResponse
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public string? Title { get; init; }
    public string? Description { get; init; }
    public string? Vendor { get; init; }
    public string? Standard { get; init; }
    public string? MessageType { get; init; }
    public required string Source { get; init; }
    public required bool Installed { get; init; }
    public string? InstallCommand { get; init; }
    public string? ForkedFrom { get; init; }
}
