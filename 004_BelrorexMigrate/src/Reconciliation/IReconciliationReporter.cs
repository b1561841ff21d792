using Belrorex.Core;

namespace Belrorex.Migrate.Reconciliation;

/// <summary>Accumulates per-resource-type counts and the failure log of an export.</summary>
public interface IReconciliationReporter
{
    /// <summary>A point-in-time copy of the counts and failures.</summary>
    ReconciliationSnapshot Snapshot();

    /// <summary>Counts one source row read for <paramref name="resourceType"/>.</summary>
    void RecordRowRead(string resourceType);

    /// <summary>Counts one resource emitted for <paramref name="resourceType"/>.</summary>
    void RecordResourceEmitted(string resourceType, string resourceId, string sourceRowKey);

    /// <summary>Counts one failed row and logs it with its error and view.</summary>
    void RecordFailure(string resourceType, string sourceRowKey, Error error, string viewName);
}
