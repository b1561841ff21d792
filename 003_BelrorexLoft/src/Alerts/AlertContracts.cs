namespace Belrorex.Loft.Alerts;

/// <summary>
/// Validation issue that prevented a file from being processed.
/// </summary>
public record AlertValidationIssue
{
    public required string Location { get; init; }
    public required string Severity { get; init; }
    public required string Message { get; init; }
    public required string RuleId { get; init; }
}

/// <summary>
/// Structured details included in alert notifications for validation/processing failures.
/// Enables users to understand exactly what went wrong.
/// </summary>
public record AlertStructuredDetails
{
    public required string OriginalMessage { get; init; }
    /// <summary>
    /// Required only means it must be set; it may still be an empty list.
    /// </summary>
    public required IReadOnlyList<AlertValidationIssue> ValidationErrors { get; init; }
}

/// <summary>
/// Summary of an hour's processing activity for daily digest.
/// </summary>
public record HourlyDigestEntry
{
    public required DateTime Hour { get; init; }
    public required long MessagesProcessed { get; init; }
    public required long Errors { get; init; }
    /// <summary>
    /// Percentage, not a fraction: 5 errors of 200 messages gives 2.5. An hour with no messages
    /// reports 0 instead of dividing by zero.
    /// </summary>
    public double ErrorRate => MessagesProcessed > 0 ? (Errors / (double)MessagesProcessed) * 100 : 0;
}

/// <summary>
/// Daily digest report comparing hours and highlighting trends/issues.
/// </summary>
public record DigestReport
{
    public required long TotalMessagesProcessed { get; init; }
    public required long TotalErrors { get; init; }
    public required long TotalSuccesses { get; init; }
    /// <summary>
    /// Set by the caller, not computed here from the totals above.
    /// </summary>
    public required double ErrorRate { get; init; }
    public required int AlertCount { get; init; }
    public required IReadOnlyList<HourlyDigestEntry> TopFailingHours { get; init; }
    public required string ReportHtml { get; init; }
    public required DateTime GeneratedAt { get; init; }
}
