namespace Belrorex.Loft.Alerts;

/// <summary>
/// Narrow sink through which alerting records the alerts it fans out.
/// Implementations own their own persistence and failure handling so an
/// alerting path can never be failed by history recording.
/// </summary>
public interface IAlertHistorySink
{
    /// <summary>
    /// Callers do not guard this call, so an implementation must absorb its own persistence
    /// failures rather than throw into the alerting path.
    /// </summary>
    Task RecordAlertAsync(LoftAlert alert);
}
