namespace Belrorex.Loft.Commissioning.Health;

/// <summary>A processed bulk-print job we are still tracking.</summary>
/// <param name="JobId">Loft job identifier.</param>
/// <param name="State">Lifecycle state.</param>
/// <param name="StartedAtUtc">utc time the run was handed to the bulk processor.</param>
/// <param name="LastObservedAtUtc">utc time the status was last re-read from the run.</param>
/// <param name="ExpiresAtUtc">utc time after which the job expires.</param>
/// <param name="ErrorEntryCount">Error-ledger entries attributed to the run.</param>
/// <param name="OutputFileCount">Generated files attributed to the run.</param>
/// <param name="QueuedJobCount">Label jobs the run dropped onto the spool.</param>
public sealed record BulkJobStatus(
    string JobId,
    BulkJobState State,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset LastObservedAtUtc,
    DateTimeOffset? ExpiresAtUtc = null,
    int ErrorEntryCount = 0,
    int OutputFileCount = 0,
    int QueuedJobCount = 0);
