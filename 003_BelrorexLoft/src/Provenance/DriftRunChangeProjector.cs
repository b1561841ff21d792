/*
 * Turns a drift run's alerts into change observations for the recorder and returns the markers it
 * produced. A run is used only when it was swept and its sweep names the same commission. Each
 * alert must then have a mapped signal, a buildable subject id and the run's commission. Its
 * evidence needs a current observation time above the minimum and no later than the sweep's
 * evaluation, and its current value must be readable. When the evidence also has an earlier
 * baseline time and a readable prior value, that prior value is recorded first, at the baseline
 * time.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Commissioning;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Provenance;

/// <summary>Maps committed drift findings onto durable change markers by the contract of their signal.
/// Exact commission/version/digest findings are definitive; other findings are not projected.</summary>
public sealed class DriftRunChangeProjector : IDriftRunChangeProjector
{
    private readonly IChangeProvenanceRecorder _recorder;
    private readonly ILogger<DriftRunChangeProjector> _logger;
    private readonly VersionTokenPolicy _tokens;

    public DriftRunChangeProjector(IChangeProvenanceRecorder recorder, ILogger<DriftRunChangeProjector> logger, VersionTokenPolicy? tokens = null)
    { _recorder = recorder; _logger = logger; _tokens = tokens ?? new VersionTokenPolicy(); }

    public async Task<IReadOnlyList<ChangeMarker>> ProjectAsync(MetadataDriftRunRecord run, CancellationToken ct = default)
    {
        // Ordinal comparison, so ids differing only in case count as a mismatch and the whole run
        // yields no markers.
        if (run.Outcome != MetadataDriftRunOutcome.Swept || run.Sweep is null || !string.Equals(run.CommissionId, run.Sweep.CommissionId, StringComparison.Ordinal))
            return Array.Empty<ChangeMarker>();
        var markers = new List<ChangeMarker>();
        foreach (var alert in run.Alerts)
        {
            var classified = Classify(alert.Signal);
            // Signals that Classify does not map are skipped without a log entry.
            if (classified is not { } mapping) continue;
            (ChangeSubjectKind kind, ChangeSide side) = mapping;
            string? subjectId = SubjectId(alert);
            var citation = alert.Evidence;
            // A current observation stamped after the sweep's evaluation, or at the minimum value,
            // cannot be placed within the run, so the alert is skipped with a warning.
            if (subjectId is null || !string.Equals(alert.CommissionId, run.CommissionId, StringComparison.Ordinal) || citation is null
                || citation.CurrentObservedAtUtc > run.Sweep.EvaluatedAtUtc || citation.CurrentObservedAtUtc <= DateTimeOffset.MinValue)
            { _logger.LogWarning("Drift change projection refused inconsistent identity or observation citation"); continue; }
            var subject = new ChangeSubject(null, kind, subjectId);
            string? currentValue = ReadableVersion(alert.CurrentValue);
            // A null or redacted current value is skipped silently, and no prior value is recorded
            // for that alert either.
            if (currentValue is null) continue;
            // The baseline time and a readable prior value must both hold. The marker returned for
            // the prior value is discarded, so only current-value markers are returned.
            if (citation.BaselineObservedAtUtc > DateTimeOffset.MinValue && citation.BaselineObservedAtUtc < citation.CurrentObservedAtUtc
                && ReadableVersion(alert.PriorValue) is { } priorValue)
                await _recorder.ObserveAsync(new ChangeObservation(subject, side, priorValue, ChangeDetection.Observed,
                    citation.BaselineObservedAtUtc.UtcDateTime), ct);
            var marker = await _recorder.ObserveAsync(new ChangeObservation(subject, side, currentValue, ChangeDetection.Observed, citation.CurrentObservedAtUtc.UtcDateTime), ct);
            if (marker is not null) markers.Add(marker);
        }
        if (markers.Count > 0) _logger.LogDebug("Projected {Count} change marker(s) from a commissioned drift run", markers.Count);
        return markers;
    }

    /// <summary>
    /// Software and FHIR version changes map to partner-side endpoint subjects, and package version
    /// and digest changes map to own-side commissioning subjects.
    /// </summary>
    private static (ChangeSubjectKind Kind, ChangeSide Side)? Classify(string signal) => signal switch
    {
        "LOFT_DRIFT_SOFTWARE_CHANGED" => (ChangeSubjectKind.PartnerEndpoint, ChangeSide.PartnerSide),
        "LOFT_DRIFT_FHIR_VERSION_CHANGED" => (ChangeSubjectKind.PartnerEndpoint, ChangeSide.PartnerSide),
        "LOFT_DRIFT_PACKAGE_VERSION_CHANGED" => (ChangeSubjectKind.Commissioning, ChangeSide.OwnSide),
        "LOFT_DRIFT_PACKAGE_DIGEST_CHANGED" => (ChangeSubjectKind.Commissioning, ChangeSide.OwnSide),
        _ => null
    };

    /// <summary>The endpoint/interface alone is not an identity: a peer can host two. Bind the
    /// specific resource path (or search type) to the endpoint.</summary>
    private string? SubjectId(MetadataDriftAlert alert)
    {
        string? commission = _tokens.NormalizeIdentity(alert.CommissionId);
        string? endpoint = _tokens.NormalizeIdentity(alert.EndpointId);
        string? subject = alert.Subject is null ? null : _tokens.NormalizeIdentity(alert.Subject);
        // A present subject that fails normalization rejects the alert, while an absent subject is
        // allowed and serializes as JSON null, apart from any string.
        if (commission is null || endpoint is null || (alert.Subject is not null && subject is null)) return null;
        // A JSON array keeps the parts apart, so a value containing a separator cannot merge with
        // its neighbour. The signal goes in unnormalized, so each signal on an endpoint gets its
        // own subject.
        return _tokens.NormalizeIdentity(JsonSerializer.Serialize(
        new[] { "drift-change-v2", commission, endpoint, alert.Signal, subject }));
    }

    /// <summary>
    /// Any value containing the literal [redacted] text is treated as unreadable.
    /// </summary>
    private string? ReadableVersion(string? value) => value is not null && !value.Contains("[redacted]", StringComparison.Ordinal) ? value : null;
}
