namespace Belrorex.Loft.Alerts;

/// <summary>
/// A no-op alert history sink.
/// </summary>
public sealed class NullAlertHistorySink : IAlertHistorySink
{
    /// <summary>
    /// Shared instance; the private constructor keeps it the only one, since the sink holds no
    /// state.
    /// </summary>
    public static readonly NullAlertHistorySink Instance = new();

    private NullAlertHistorySink() { }

    public Task RecordAlertAsync(LoftAlert alert) => Task.CompletedTask;
}
