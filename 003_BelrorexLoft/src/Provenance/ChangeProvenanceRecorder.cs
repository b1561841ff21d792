/*
 * Turns a change observation into a durable marker: the version token and subject are normalized
 * first, observations where either normalizes to null are dropped with a debug log and null, and
 * the rest go to the store together with the subject budget from the rules. The store's result,
 * which may itself be null, is returned unchanged.
 */
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Provenance;

/// <summary>
/// Loft-owned recorder from normalized observations to durable change markers.
/// Detectors supply evidence; this class owns normalization and retention.
/// </summary>
public sealed class ChangeProvenanceRecorder : IChangeProvenanceRecorder {
    private readonly IChangeMarkerStore _store;
    private readonly ChangeProvenanceRules _rules;
    private readonly ILogger<ChangeProvenanceRecorder> _logger;
    private readonly VersionTokenPolicy _tokens;

    public ChangeProvenanceRecorder(IChangeMarkerStore store, ChangeProvenanceRules rules,
        ILogger<ChangeProvenanceRecorder> logger, VersionTokenPolicy? tokens = null) {
        _store = store;
        _rules = rules;
        _logger = logger;
        // A default token policy is built when none is supplied, so normalization always runs.
        _tokens = tokens ?? new VersionTokenPolicy();
    }

    public async Task<ChangeMarker?> ObserveAsync(ChangeObservation observation, CancellationToken ct = default) {
        var normalizedToken = _tokens.Normalize(observation.RawVersion);
        var normalizedSubject = _tokens.NormalizeSubject(observation.Subject);
        if (normalizedToken is null || normalizedSubject is null) {
            _logger.LogDebug("Change observation unreadable or outside admission bounds; no marker written");
            return null;
        }

        // The subject budget travels with every write, so the store can apply retention at the
        // moment of observation.
        var marker = await _store.ObserveVersionAsync(normalizedSubject, observation.Side,
            normalizedToken, observation.Detection, observation.ObservedAtUtc, _rules.SubjectBudget, ct);
        // Baseline markers and null results are returned without an information log.
        if (marker is not null && !marker.IsBaseline) {
            _logger.LogInformation("Change marker recorded for {Kind} in {Scope} scope",
                marker.Subject.Kind, marker.Subject.Scope);
        }
        return marker;
    }
}
