namespace Belrorex.Core.Application.Interfaces.Data;

/// <summary>A companion data package: what it holds, its licence, and its install when present.</summary>
public sealed record PackageInfo
{
    public required string Name { get; init; }

    public bool IsInstalled => Manifest is not null;

    public bool RequiresLicense { get; init; }

    public required string DataType { get; init; }

    public required string License { get; init; }

    public string? Description { get; init; }

    /// <summary>The installed version, else the version on offer.</summary>
    public string? Version { get; init; }

    /// <summary>The install's manifest; null when the package is not installed.</summary>
    public DataPackageManifest? Manifest { get; init; }
}
