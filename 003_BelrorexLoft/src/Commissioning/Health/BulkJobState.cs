using System.Net.Http.Headers;
using System.Collections.Concurrent;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>Lifecycle of a Bulk Data export against its status endpoint.</summary>
public enum BulkJobState
{
    /// <summary>
    /// Numeric values are explicit; keep them fixed if the state is ever persisted or serialised as
    /// a number.
    /// </summary>
    InProgress = 0,
    Complete = 1,
    Failed = 2,
    Gone = 3,
    Cancelled = 4
}
