namespace Belrorex.Loft.Intelligence.Cloud.Models;

/// <summary>
/// Diff between two profile versions.
/// </summary>
public record ProfileDiff
{
    /// <summary>
    /// Previous profile version.
    /// </summary>
    public required int PreviousVersion { get; init; }

    /// <summary>
    /// Current profile version.
    /// </summary>
    public required int CurrentVersion { get; init; }

    /// <summary>
    /// List of changes between versions.
    /// </summary>
    public IReadOnlyList<ProfileChange> Changes { get; init; } = [];

    /// <summary>
    /// Is this diff significant (vocabulary drift detected)?
    /// </summary>
    public required bool IsSignificant { get; init; }
}

/// <summary>
/// A single change between profile versions.
/// </summary>
public record ProfileChange
{
    /// <summary>
    /// Type of change.
    /// </summary>
    public required string ChangeType { get; init; }

    /// <summary>
    /// Field path that changed.
    /// </summary>
    public required string FieldPath { get; init; }

    /// <summary>
    /// Previous value.
    /// </summary>
    public required double PreviousValue { get; init; }

    /// <summary>
    /// Current value.
    /// </summary>
    public required double CurrentValue { get; init; }

    /// <summary>
    /// Percentage change.
    /// </summary>
    public required double DeltaPercent { get; init; }
}
