namespace Belrorex.Loft.Alerts;

public interface IAlertDeduplicator
{
    /// <summary>
    /// Returns false when an equivalent alert, identified by GenerateKey, should be suppressed.
    /// </summary>
    Task<bool> ShouldSendAsync(LoftAlert alert,CancellationToken cancellationToken=default);
    int GetOccurrenceCount(string alertKey);
    string GenerateKey(LoftAlert alert);
}

/// <summary>
/// Scrubs an alert before it crosses the external operator-notification boundary.
/// </summary>
public interface IAlertEgressScrubber
{
    /// <summary>
    /// Applied to every alert before it leaves for operator notification.
    /// </summary>
    LoftAlert ScrubForEgress(LoftAlert alert);
}
