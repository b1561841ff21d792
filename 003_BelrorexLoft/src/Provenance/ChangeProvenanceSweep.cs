/*
 * Runs one sweep: it opens a coverage pass in the store, pulls observations from each source,
 * hands each observation it reads to the recorder, then closes the pass and reads the subject
 * census. The rules' subject budget caps both how many sources are visited and the total
 * observations read across all of them. A hit cap, or a source or recorder exception, goes into a
 * failure list instead of stopping the sweep, while cancellation is not caught. The pass is
 * completed as clean only when that list stays empty.
 */
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Provenance;

/// <summary>Collects from peer-label-free sources and records observations. One failed source does not stop another, and the summary reports exact bounded source-failure counts.</summary>
public sealed class ChangeProvenanceSweep : IChangeProvenanceSweep
{
    /// <summary>
    /// Copied to a list once in the constructor, so Count and Take in SweepAsync see a fixed
    /// sequence.
    /// </summary>
    private readonly IReadOnlyList<IChangeMarkerSource> _sources;
    private readonly IChangeProvenanceRecorder _recorder;
    private readonly IChangeMarkerStore _store;
    private readonly ChangeProvenanceRules _rules;
    private readonly ILogger<ChangeProvenanceSweep> _logger;
    private readonly VersionTokenPolicy _tokens;

    public ChangeProvenanceSweep(IEnumerable<IChangeMarkerSource> sources, IChangeProvenanceRecorder recorder, IChangeMarkerStore store, ChangeProvenanceRules rules, ILogger<ChangeProvenanceSweep> logger, VersionTokenPolicy? tokens = null)
    {
        _sources = sources.ToList(); _recorder = recorder; _store = store; _rules = rules; _logger = logger;
        _tokens = tokens ?? new VersionTokenPolicy();
    }

    public async Task<ChangeProvenanceSweepResult> SweepAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        int read = 0; int baselines = 0;
        var changes = new List<ChangeMarker>();
        var failed = new List<string>();
        var readings = new List<ChangeObservation>();
        long pass = await _store.BeginCoveragePassAsync(nowUtc, ct);
        // A pass id of 0 means no pass was opened, so nothing is read and only zero counts and the
        // census come back.
        if (pass == 0)
            return new ChangeProvenanceSweepResult(0, 0, 0, Array.Empty<string>(), await _store.GetChangeMarkerCensusAsync(_rules.SubjectBudget, ct));
        // A budget of 0 or below still allows one source and one observation. Example: budget 3,
        // source A yields 2 and source B yields 4. A's two are read, B gets 3-2=1 slot, so one is
        // read and observation-count-bound is added. A later source with any observations meets 0
        // remaining and adds the same tag, which Distinct later collapses.
        int bound = Math.Max(1, _rules.SubjectBudget);
        if (_sources.Count > bound) failed.Add("source-count-bound");
        foreach (var source in _sources.Take(bound))
        {
            IReadOnlyList<ChangeObservation> observations;
            try { observations = await source.CollectAsync(nowUtc, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failure entries hold the normalized source name, or a fixed tag when
                // normalization yields null; only the exception type name is logged.
                string sourceKey = _tokens.NormalizeIdentity(source.Name) ?? "invalid-source-id";
                _logger.LogWarning("Change-marker source collection failed ({ErrorType})", ex.GetType().Name); failed.Add(sourceKey); continue;
            }
            if (observations.Count > Math.Max(0, bound - read))
                failed.Add("observation-count-bound");
            foreach (var o in observations.Take(Math.Max(0, bound - read)))
            {
                ChangeMarker? m;
                read++;
                // Added before recording, so the completed pass also receives observations whose
                // recording throws.
                readings.Add(o);
                try { m = await _recorder.ObserveAsync(o, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Project the source, never tenant-supplied identifiers, into the value.
                    failed.Add(_tokens.NormalizeIdentity(source.Name) ?? "invalid-source-id");
                    _logger.LogWarning("Change observation persistence failed ({ErrorType})", ex.GetType().Name);
                    continue;
                }
                // A null marker counts only toward read; baselines are only counted, while other
                // markers are returned.
                if (m is not null) { if (m.IsBaseline) baselines++; else changes.Add(m); }
            }
        }

        // The last argument is true only when no source, recorder or bound failure was added.
        bool covered = await _store.CompleteCoveragePassAsync(pass, readings, failed.Count == 0, ct);
        var census = await _store.GetChangeMarkerCensusAsync(_rules.SubjectBudget, ct);
        if (census.AtBudget) _logger.LogWarning("Change-marker subject budget reached: {Subjects}/{Budget} tracked, {Refused} refused. New subjects require an explicit configured-capacity decision; marker retention does not free subject slots.", census.SubjectCount, census.SubjectBudget, census.RefusedSubjectCount);
        // Duplicate failure tags collapse, and changes are ordered newest first.
        return new ChangeProvenanceSweepResult(read, baselines, changes.Count, failed.Distinct().ToList(), census)
        { Changes = changes.OrderByDescending(m => m.ObservedAtUtc).ToList(), CoverageComplete = covered };
    }
}
