namespace Belrorex.Core.Application.Interfaces.Data;

/// <summary>What an installed data package holds: version, record count, digest and when it came.</summary>
public sealed record DataPackageManifest
{
    public required string Name { get; init; }

    public required string Version { get; init; }

    public int RecordCount { get; init; }

    public required string License { get; init; }

    /// <summary>SHA-256 (lower-case hex) of the installed data file.</summary>
    public required string Sha256 { get; init; }

    public DateTime InstalledAt { get; init; }
}
