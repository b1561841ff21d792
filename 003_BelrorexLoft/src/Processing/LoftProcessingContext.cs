using System.Diagnostics;
using Belrorex.Loft.Alerts;
using Belrorex.Core.Domain.Validation;
using Belrorex.Loft.Correlation;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Processing;

public sealed class LoftProcessingContext
{
    /// <summary>
    /// The required members are fixed for the whole pipeline run; the settable ones below are
    /// filled in or read by stages as they go.
    /// </summary>
    public required IngestedMessage Message { get; init; }
    public required string Content { get; init; }
    public required string SourceLabel { get; init; }
    public required string Standard { get; init; }
    public required ValidationResult Validation { get; init; }
    public required Guid MessageId { get; init; }
    public required Stopwatch Stopwatch { get; init; }

    public string? MessageType { get; set; }
    public string? SendingApp { get; set; }
    /// <summary>
    /// Written by the correlation extraction stage and read by the storage stage, which depends on
    /// extraction running first in the same phase.
    /// </summary>
    public CorrelationKey? CorrelationKey { get; set; }
    /// <summary>
    /// Stages that record catches return early when this is null, so it must be set before the
    /// ValidationFailure phase.
    /// </summary>
    public LoftAlert? Alert { get; set; }
    public bool TrackOrderLinkage { get; set; }

    /// <summary>Configured MPI endpoint. An identity check runs only when this is set.</summary>
    public string? MpiEndpoint { get; set; }
    /// <summary>Per-request budget for the MPI lookup.</summary>
    public TimeSpan MpiTimeout { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// When false, stages perform their checks but raise no alerts.
    /// </summary>
    public bool EmitAlerts { get; set; } = true;
}
