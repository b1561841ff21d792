using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>A provider client that can stream its answer as it is generated.</summary>
public interface IStreamingAIProvider
{
    /// <summary>False when streaming is switched off for this provider.</summary>
    bool SupportsStreaming { get; }

    /// <summary>
    /// Streams the answer: text chunks, then one terminal chunk with the token count; failures come
    /// as a terminal chunk with an error rather than as exceptions.
    /// </summary>
    IAsyncEnumerable<AiStreamChunk> AnalyzeStreamAsync(AnalysisRequest request, CancellationToken cancellationToken = default);
}
