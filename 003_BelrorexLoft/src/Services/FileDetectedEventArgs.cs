/*
 * Event payload that carries the path of a detected file and the time it was detected.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Services;

public class FileDetectedEventArgs : EventArgs
{
    public required string FilePath { get; init; }
    public required DateTime DetectedAt { get; init; }
}
