namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// One package a commissioned artifact was graded under: its id, version and content digest.
/// </summary>
public sealed record ArtifactLock
{
    /// <summary>The package id.</summary>
    public required string PackageId { get; init; }

    /// <summary>The package version.</summary>
    public required string Version { get; init; }

    /// <summary>SHA-256 content-id of the package, lowercase hex.</summary>
    public required string Sha256 { get; init; }

    /// <summary>Where the package came from.</summary>
    public string? Source { get; init; }

    /// <summary>The package's licence, when it declares one.</summary>
    public string? License { get; init; }
}
