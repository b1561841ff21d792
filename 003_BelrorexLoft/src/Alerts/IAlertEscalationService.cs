/*
 * Contract for registering warning alerts, removing them by string key, and asynchronously
 * checking which ones to return as escalations.
 */
namespace Belrorex.Loft.Alerts;

public interface IAlertEscalationService
{
    void RegisterWarning(LoftAlert alert);
    void RemoveWarning(string alertKey);
    Task<IReadOnlyList<LoftAlert>> CheckEscalationsAsync(CancellationToken cancellationToken = default);
    IReadOnlyList<string> EscalationChannels { get; }
}
