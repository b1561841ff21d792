using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Escalates Warning-severity alerts that remain unaddressed beyond a configurable threshold.
/// Tracks warnings by alert key and produces escalated Critical alerts after the threshold passes.
/// </summary>
public class AlertEscalationService : IAlertEscalationService
{
    private readonly TimeSpan _threshold;
    private readonly IReadOnlyList<string> _escalationChannels;
    private readonly ConcurrentDictionary<string, TrackedWarning> _warnings;

    /// <summary>
    /// Notification channels used for escalated alerts.
    /// </summary>
    public IReadOnlyList<string> EscalationChannels => _escalationChannels;

    /// <summary>
    /// Initializes the escalation service with an optional threshold and channel list.
    /// </summary>
    /// <param name="escalationThreshold">
    /// How long a warning must remain unresolved before escalation.
    /// Defaults to 15 minutes if not specified.
    /// </param>
    /// <param name="escalationChannels">
    /// Notification channels to use for escalated alerts.
    /// Defaults to ["email", "pagerduty"] if not specified.
    /// </param>
    public AlertEscalationService(TimeSpan? escalationThreshold = null, IReadOnlyList<string>? escalationChannels = null)
    {
        _threshold = escalationThreshold ?? TimeSpan.FromMinutes(15);
        _escalationChannels = escalationChannels ?? ["email", "pagerduty"];
        _warnings = new ConcurrentDictionary<string, TrackedWarning>();
    }

    /// <inheritdoc />
    public void RegisterWarning(LoftAlert alert)
    {
        // The severity check ignores case. Non-warnings are ignored, so they are never tracked or
        // escalated.
        if (!string.Equals(alert.Severity, "Warning", StringComparison.OrdinalIgnoreCase))
            return;

        var key = GenerateKey(alert);
        // TryAdd keeps the first registration. Repeats of the same warning do not restart the
        // clock, so escalation is timed from the first sighting.
        _warnings.TryAdd(key, new TrackedWarning
        {
            Alert = alert,
            RegisteredAt = DateTime.UtcNow
        });
    }

    /// <inheritdoc />
    public void RemoveWarning(string alertKey)
    {
        _warnings.TryRemove(alertKey, out _);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<LoftAlert>> CheckEscalationsAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var escalated = new List<LoftAlert>();
        var toRemove = new List<string>();

        foreach (var (key, tracked) in _warnings)
        {
            // A warning escalates once it has been tracked for at least the threshold. With the
            // 15-minute default, one registered at 10:00 escalates on the first check at or after
            // 10:15.
            if (now - tracked.RegisteredAt < _threshold)
                continue;

            // The escalated alert copies selected fields only. StructuredDetails is not carried
            // over, and Timestamp becomes the escalation time.
            escalated.Add(new LoftAlert
            {
                FilePath = tracked.Alert.FilePath,
                Severity = "Critical",
                Summary = $"ESCALATED: {tracked.Alert.Summary}",
                Timestamp = now,
                ErrorCount = tracked.Alert.ErrorCount,
                WarningCount = tracked.Alert.WarningCount,
                MessageType = tracked.Alert.MessageType,
                SendingApplication = tracked.Alert.SendingApplication,
                AlertKind = tracked.Alert.AlertKind,
                InterfaceId = tracked.Alert.InterfaceId,
                Details = [..tracked.Alert.Details, $"Escalated from Warning after {(now - tracked.RegisteredAt).TotalMinutes:F0} minutes"]
            });

            // Removal happens after the loop, so each warning escalates at most once. It can be
            // tracked again only by a new RegisterWarning.
            toRemove.Add(key);
        }

        foreach (var key in toRemove)
        {
            _warnings.TryRemove(key, out _);
        }

        return Task.FromResult<IReadOnlyList<LoftAlert>>(escalated.AsReadOnly());
    }

    /// <summary>
    /// The key must match the one callers pass to RemoveWarning. Changing the hashed fields or
    /// their format will orphan existing entries.
    /// </summary>
    internal static string GenerateKey(LoftAlert alert)
    {
        var raw = $"{alert.FilePath}|{alert.MessageType}|{alert.Summary}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 32).ToLowerInvariant();
    }

    private class TrackedWarning
    {
        public required LoftAlert Alert { get; init; }
        public required DateTime RegisteredAt { get; init; }
    }
}
