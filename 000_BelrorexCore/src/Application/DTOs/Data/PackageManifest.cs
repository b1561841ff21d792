namespace Belrorex.Core.Application.DTOs.Data;

/// <summary>
/// The <c>manifest.json</c> an installed package carries in its directory: what the package is
/// and where it came from.
/// </summary>
public sealed record PackageManifest
{
    /// <summary>The package id.</summary>
    public required string Name { get; init; }

    /// <summary>The installed version.</summary>
    public required string Version { get; init; }

    /// <summary>Where the package was installed from.</summary>
    public string? Source { get; init; }

    /// <summary>The package's licence, when it declares one.</summary>
    public string? License { get; init; }
}
