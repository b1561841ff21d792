namespace Belrorex.Loft.Processing;

/// <summary>
/// Pluggable stage executed at a fixed pipeline phase with a stable ordering key.
/// </summary>
/// <remarks>
/// THREAD-SAFETY: Implementations SHOULD be safe for concurrent execution unless
/// documented otherwise.
/// </remarks>
public interface ILoftProcessingStage
{
    /// <summary>Pipeline phase where this stage runs.</summary>
    LoftPipelinePhase Phase { get; }

    /// <summary>
    /// Execution order within the same phase; lower values run first.
    /// Built-in fan-out stays at 0/1; future Nack Watch / Provenance reserved slots
    /// can use nonzero values.
    /// </summary>
    int Order { get; }

    /// <summary>Executes this stage using shared processing context.</summary>
    Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken);
}
