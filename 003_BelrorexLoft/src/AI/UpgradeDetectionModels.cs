using System;
using System.Collections.Generic;

namespace Belrorex.Loft.AI;

/// <summary>
/// Result of upgrade detection analysis.
/// </summary>
public record UpgradeDetectionResult
{
    /// <summary>
    /// Timestamp when this analysis was performed.
    /// </summary>
    public required DateTime DetectedAt { get; init; }
    
    /// <summary>
    /// Fields that have shown significant changes.
    /// </summary>
    public required IReadOnlyList<string> AffectedFields { get; init; }
    
    /// <summary>
    /// Previous failure pattern (error rates before change).
    /// </summary>
    public required IReadOnlyDictionary<string, int> PreviousPattern { get; init; }
    
    /// <summary>
    /// New failure pattern (error rates after change).
    /// </summary>
    public required IReadOnlyDictionary<string, int> NewPattern { get; init; }
    
    /// <summary>
    /// Confidence level of the upgrade detection (0-1).
    /// </summary>
    public required double Confidence { get; init; }
    
    /// <summary>
    /// Suggested actions based on the detected change.
    /// </summary>
    public string? SuggestedAction { get; init; }
}

/// <summary>
/// Configuration for upgrade detection analysis.
/// </summary>
public record UpgradeDetectionConfig
{
    /// <summary>
    /// Minimum error rate change to trigger detection.
    /// </summary>
    public double ChangeThreshold { get; init; } = 0.4;
    
    /// <summary>
    /// Time window to compare before/after patterns.
    /// </summary>
    public TimeSpan ComparisonWindow { get; init; } = TimeSpan.FromHours(1);
    
    /// <summary>
    /// Maintenance windows to ignore during comparison.
    /// </summary>
    public IReadOnlyList<MaintenanceWindow> MaintenanceWindows { get; init; } 
        = Array.Empty<MaintenanceWindow>();
}

/// <summary>
/// Represents a maintenance window to exclude from analysis.
/// </summary>
public record MaintenanceWindow
{
    /// <summary>
    /// Day of the week for this maintenance window.
    /// </summary>
    public required DayOfWeek DayOfWeek { get; init; }
    
    /// <summary>
    /// Start hour (0-23) of the maintenance window.
    /// </summary>
    public required int StartHour { get; init; }
    
    /// <summary>
    /// End hour (0-23) of the maintenance window.
    /// </summary>
    public required int EndHour { get; init; }
}
