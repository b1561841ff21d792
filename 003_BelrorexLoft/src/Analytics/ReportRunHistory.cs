namespace Belrorex.Loft.Analytics;

/// <summary>
/// Record of a scheduled report execution.
/// Tracks execution status, output file, and delivery results.
/// </summary>
public record ReportRunHistory
{
    /// <summary>
    /// Unique identifier for this run record.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// ID of the schedule that was executed.
    /// </summary>
    public Guid ScheduleId { get; init; }

    /// <summary>
    /// UTC timestamp when execution started.
    /// </summary>
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// UTC timestamp when execution completed (null if still running).
    /// </summary>
    public DateTime? CompletedAt { get; init; }

    /// <summary>
    /// Status of execution: "running", "completed", "failed"
    /// </summary>
    public string Status { get; init; } = "running";

    /// <summary>
    /// Output format: "pdf", "csv"
    /// </summary>
    public string Format { get; init; } = "pdf";

    /// <summary>
    /// Size of the output file in bytes (null if not yet generated).
    /// </summary>
    public long? FileSizeBytes { get; init; }

    /// <summary>
    /// Error message if execution failed (null if no error).
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Number of recipients successfully notified about report generation.
    /// </summary>
    public int RecipientsNotified { get; init; }
}
