namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Delivers each finding a sweep produced through the alert path operators
/// already use, and escalates a breaking change that stays unresolved past a
/// threshold. A metadata drift finding is an ordinary <see cref="Alerts.LoftAlert"/>:
/// it carries the commission identity and source and target conversation labels
/// and reaches the registered alert providers, so delivery is the alerting
/// subsystem's job rather than a second channel built here. Notification never
/// decides affected work and is never authority.
/// </summary>
public interface IDriftAlertNotifier
{
    /// <summary>
    /// Each finding is sent through the registered alert providers as an ordinary alert, not
    /// through a channel of its own.
    /// </summary>
    Task NotifyAsync(MetadataDriftSweep sweep, CancellationToken cancellationToken = default);

    /// <summary>
    /// Raises an escalation alert for each unresolved breaking drift change that
    /// has stayed open past its escalation threshold. Idempotent per change: an
    /// escalation is raised once, not on every evaluation cycle.
    /// </summary>
    Task<IReadOnlyList<Alerts.LoftAlert>> NotifyEscalationsAsync(CancellationToken cancellationToken = default);
}
