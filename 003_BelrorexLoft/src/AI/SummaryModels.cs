using System;
using System.Collections.Generic;

namespace Belrorex.Loft.AI;

/// <summary>
/// A cluster of similar failures for grouping related issues.
/// </summary>
public record FailureCluster
{
    /// <summary>
    /// The field (MSH.9, PID.5, etc.) where failures are occurring.
    /// </summary>
    public required string Field { get; init; }
    
    /// <summary>
    /// The error type or category.
    /// </summary>
    public required string ErrorType { get; init; }
    
    /// <summary>
    /// Number of messages in this cluster.
    /// </summary>
    public required int Count { get; init; }
    
    /// <summary>
    /// Percentage of total failures this cluster represents.
    /// </summary>
    public required double Percentage { get; init; }
    
    /// <summary>
    /// First time this cluster was detected.
    /// </summary>
    public DateTime FirstSeen { get; init; }
    
    /// <summary>
    /// Most recent time this cluster was seen.
    /// </summary>
    public DateTime LastSeen { get; init; }
    
    /// <summary>
    /// Example error messages from this cluster.
    /// </summary>
    public IReadOnlyList<string> ExampleMessages { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Request for generating a natural language summary of interface activity.
/// </summary>
public record SummaryRequest
{
    /// <summary>
    /// The interface ID to summarize.
    /// </summary>
    public string? InterfaceId { get; init; }
    
    /// <summary>
    /// The time period to cover in the summary.
    /// </summary>
    public required TimeSpan TimePeriod { get; init; }
    
    /// <summary>
    /// Total number of messages processed during the period.
    /// </summary>
    public int TotalMessages { get; init; }
    
    /// <summary>
    /// Total number of errors encountered.
    /// </summary>
    public int TotalErrors { get; init; }
    
    /// <summary>
    /// Total number of warnings.
    /// </summary>
    public int TotalWarnings { get; init; }
    
    /// <summary>
    /// Top error clusters to include in the summary.
    /// </summary>
    public IReadOnlyList<FailureCluster> TopErrors { get; init; } = Array.Empty<FailureCluster>();
    
    /// <summary>
    /// Number of active alerts.
    /// </summary>
    public int AlertCount { get; init; }
}
