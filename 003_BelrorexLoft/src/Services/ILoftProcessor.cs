/*
 * Contract for processing either a file on disk or an already ingested message. Each comes in two
 * overloads: one takes an optional profile name, the other takes a full LoftProcessingOptions.
 * Every call returns a LoftProcessingResult wrapped in a Result.
 */
using Belrorex.Core;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Services;

public interface ILoftProcessor
{
    Task<Result<LoftProcessingResult>> ProcessFileAsync(
        string filePath,
        string? profileName = null,
        CancellationToken cancellationToken = default);

    Task<Result<LoftProcessingResult>> ProcessMessageAsync(
        IngestedMessage message,
        string? profileName = null,
        CancellationToken cancellationToken = default);

    Task<Result<LoftProcessingResult>> ProcessFileAsync(
        string filePath,
        LoftProcessingOptions options,
        CancellationToken cancellationToken = default);

    Task<Result<LoftProcessingResult>> ProcessMessageAsync(
        IngestedMessage message,
        LoftProcessingOptions options,
        CancellationToken cancellationToken = default);
}
