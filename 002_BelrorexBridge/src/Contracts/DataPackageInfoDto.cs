namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Represents a bundled data package for API responses.
/// </summary>
public record DataPackageInfoDto
{
    /// <summary>
    /// Package name (e.g., "hl7-terminology").
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Whether the package is installed.
    /// </summary>
    public required bool Installed { get; init; }

    /// <summary>
    /// Whether the package requires a license.
    /// </summary>
    public required bool RequiresLicense { get; init; }

    /// <summary>
    /// Data type identifier.
    /// </summary>
    public required string DataType { get; init; }

    /// <summary>
    /// License type.
    /// </summary>
    public required string License { get; init; }

    /// <summary>
    /// Human-readable description.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Version string (for installed packages).
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// Number of records (for installed packages).
    /// </summary>
    public string? RecordCount { get; init; }

    /// <summary>
    /// Estimated download size.
    /// </summary>
    public string? Size { get; init; }
}
