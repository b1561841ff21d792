/*
 * Records the outcome of processing one file: its path, whether it is valid, error and warning
 * counts, elapsed time, optional message type and sending application, and alert texts.
 */
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Services;

public record LoftProcessingResult
{
    public required string FilePath { get; init; }
    public required bool IsValid { get; init; }
    public required int ErrorCount { get; init; }
    public required int WarningCount { get; init; }
    public required TimeSpan ProcessingTime { get; init; }
    public string? MessageType { get; init; }
    public string? SendingApplication { get; init; }
    /// <summary>
    /// Starts as an empty list, never null, unless an initializer sets it otherwise.
    /// </summary>
    public List<string> AlertMessages { get; init; } = new();
}
