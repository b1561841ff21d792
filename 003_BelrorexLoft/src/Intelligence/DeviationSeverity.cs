namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Severity levels for detected deviations.
/// </summary>
public enum DeviationSeverity
{
    /// <summary>
    /// Informational - deviation noted but within acceptable bounds.
    /// </summary>
    Info,

    /// <summary>
    /// Warning - deviation may require attention.
    /// </summary>
    Warning,

    /// <summary>
    /// Critical - deviation likely to cause integration failures.
    /// </summary>
    Critical
}
