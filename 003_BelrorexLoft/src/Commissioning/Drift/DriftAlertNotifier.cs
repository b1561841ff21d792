using Belrorex.Core.Domain.Conformance.Readiness;
using Belrorex.Loft.Alerts;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Carries metadata drift onto the alert system.
///
/// <para>A drift alert is an ordinary <see cref="LoftAlert"/>, so it reaches
/// email, SMS and webhook through the same
/// <see cref="IAlertProviderRegistry"/> the rest of Loft uses and lands in the
/// persistent history. It is escalated on first sight with the existing
/// <see cref="IAlertEscalationService"/>, which repeats it until it is cleared
/// rather than reporting it once.</para>
///
/// <para>Dispatch is not deduplicated. The sweep already deduplicates
/// (<see cref="DriftDetectionOptions.RepeatInterval"/>), and comparing
/// occurrences inside the registry would suppress a second commissioning that
/// happened to share a file path.</para>
/// </summary>
public sealed class DriftAlertNotifier : IDriftAlertNotifier
{
    /// <summary>The alert-kind label drift alerts carry, for filtering in history.</summary>
    public const string DriftAlertKind = "commission-drift";

    private readonly IAlertProviderRegistry _registry;
    private readonly IAlertEscalationService _escalation;
    private readonly IAlertHistorySink? _history;

    /// <summary>
    /// Creates a notifier.
    /// </summary>
    /// <param name="registry">Provider fan-out. Every configured provider receives the alert.</param>
    /// <param name="escalation">Escalation tracking; registered here so the condition is re-announced until cleared.</param>
    /// <param name="history">Optional persistent history. When null, dispatch still reaches every provider.</param>
    public DriftAlertNotifier(
        IAlertProviderRegistry registry,
        IAlertEscalationService escalation,
        IAlertHistorySink? history = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _escalation = escalation ?? throw new ArgumentNullException(nameof(escalation));
        _history = history;
    }

    /// <inheritdoc />
    public async Task NotifyAsync(MetadataDriftSweep sweep, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sweep);

        foreach (var drift in sweep.Alerts)
        {
            var alert = ToLoftAlert(drift);

            // Escalation first, so that even if every provider throws the
            // condition is already tracked and the next escalation check still
            // re-announces it.
            _escalation.RegisterWarning(alert);

            // If dispatch throws, this alert is not written to history and the rest of the sweep
            // is not sent. Its escalation is already registered, though.
            await _registry.SendAlertToAllWithoutDeduplicationAsync(alert, cancellationToken);

            if (_history is not null)
            {
                // History is written only after dispatch returns, so it records alerts that
                // reached the providers.
                await _history.RecordAlertAsync(alert);
            }
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LoftAlert>> NotifyEscalationsAsync(CancellationToken cancellationToken = default)
    {
        // Escalations go through the same undeduplicated fan-out and history path as first
        // sightings. They are not registered again here.
        var escalations = await _escalation.CheckEscalationsAsync(cancellationToken);

        foreach (var escalation in escalations)
        {
            await _registry.SendAlertToAllWithoutDeduplicationAsync(escalation, cancellationToken);

            if (_history is not null)
            {
                await _history.RecordAlertAsync(escalation);
            }
        }

        return escalations;
    }

    /// <summary>
    /// Maps one drift alert to a <see cref="LoftAlert"/>.
    /// </summary>
    /// <remarks>
    /// Exposed internally so the mapping is verifiable without standing up a
    /// provider or a dispatcher.
    /// </remarks>
    internal static LoftAlert ToLoftAlert(MetadataDriftAlert drift)
    {
        ArgumentNullException.ThrowIfNull(drift);

        var details = new List<string>
        {
            $"Commissioning: {drift.CommissionId}",
            $"Endpoint: {drift.EndpointId}",
            $"Family: {drift.Family} ({drift.Signal})",
            $"Classification: {drift.Classification}",
        };

        // Blank subjects are left out rather than printed as empty quotes.
        if (!string.IsNullOrWhiteSpace(drift.Subject))
        {
            details.Add($"Subject: '{drift.Subject}'");
        }

        // Each side is printed only when present, so an addition shows only a current value and a
        // removal shows only a previous one.
        if (drift.PriorValue is not null)
        {
            details.Add($"Previous value: '{drift.PriorValue}'");
        }

        if (drift.CurrentValue is not null)
        {
            details.Add($"Current value: '{drift.CurrentValue}'");
        }

        foreach (var citation in drift.Assertions)
        {
            details.Add(
                $"Threatens commissioned assertion {citation.AssertionId} " +
                $"[{citation.Kind}, {citation.Severity}, commissioned {citation.CommissionedStatus}]: " +
                citation.Description);
        }

        details.Add(
            $"Evidence envelope {drift.Evidence.EnvelopeId} " +
            $"(sha256 {drift.Evidence.EnvelopeSha256}) captured {Iso(drift.Evidence.EnvelopeCapturedAtUtc)}");
        details.Add(
            $"Baseline observed {Iso(drift.Evidence.BaselineObservedAtUtc)}, " +
            $"current observation {Iso(drift.Evidence.CurrentObservedAtUtc)}");
        details.Add($"Owner: {drift.Owner}");
        details.Add($"Contact: {drift.Contact}");

        if (!string.IsNullOrWhiteSpace(drift.EscalationContact))
        {
            details.Add($"Escalation contact: {drift.EscalationContact}");
        }

        // Repeats held back by the sweep's repeat interval are surfaced here, so the reader knows
        // the condition started earlier than this alert's timestamp.
        if (drift.SuppressedRepeats > 0)
        {
            details.Add(
                $"Observed and suppressed {drift.SuppressedRepeats} time(s) since the last report, " +
                "so this condition has been running longer than this alert's timestamp suggests.");
        }

        details.Add(
            "Advisory only: Loft reports this change against what was commissioned and does not " +
            "remediate it, retest the endpoint on its own authority, or write to the endpoint.");

        return new LoftAlert
        {
            // The commissioned file identifies the record the alert is about,
            // so history filtering by file still finds drift alerts.
            FilePath = drift.CommissionId,
            InterfaceId = drift.EndpointId,
            AlertKind = DriftAlertKind,
            Severity = ToSeverityLabel(drift.Severity),
            Summary = $"Commissioned endpoint {drift.EndpointId} drifted: {drift.Summary}",
            Timestamp = drift.DetectedAtUtc.UtcDateTime,
            ErrorCount = drift.Severity == CommissionedAssertionSeverity.Critical ? 1 : 0,
            WarningCount = drift.Severity == CommissionedAssertionSeverity.Warning ? 1 : 0,
            Details = details,
        };
    }

    internal static string ToSeverityLabel(CommissionedAssertionSeverity severity)
    {
        return severity switch
        {
            CommissionedAssertionSeverity.Critical => "Critical",
            CommissionedAssertionSeverity.Warning => "Warning",
            _ => "Info",
        };
    }

    /// <summary>
    /// The round-trip format keeps the offset and sub-second precision of the captured times.
    /// </summary>
    private static string Iso(DateTimeOffset value) => value.ToString("O");
}
