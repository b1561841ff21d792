namespace Belrorex.Loft.Provenance;

/// <summary>
/// Answers "what changed near this incident" from recorded facts only — it never re-inspects.
///
/// <para><b>Never guesses.</b> When no honest answer is possible — no usable identity, a
/// non-positive or oversized window, a non-UTC instant, or a store that recorded nothing for the
/// window — the result carries no candidates and a verdict saying so. Guessing from the live values
/// instead would say "nothing changed" and be wrong exactly when the boundary has been crossed.</para>
///
/// <para>Both the interface-scoped and the deployment-scoped markers are read for every request
/// and returned separately, so a shared transport's change is never silently attributed to one
/// partner's interface.</para>
/// </summary>
public sealed class ChangeAttributionService : IChangeAttributionService
{
    private readonly IChangeMarkerStore _store;
    private readonly ChangeProvenanceRules _rules;
    private readonly VersionTokenPolicy _tokens;

    public ChangeAttributionService(IChangeMarkerStore store, ChangeProvenanceRules rules, VersionTokenPolicy? tokens = null)
    {
        _store = store;
        _rules = rules;
        _tokens = tokens ?? new VersionTokenPolicy();
    }

    public async Task<ChangeAttribution> AttributeAsync(
        string interfaceId,
        DateTime incidentAtUtc,
        TimeSpan? window = null,
        CancellationToken ct = default)
    {
        // Only a missing window takes the rules' default. An explicit zero or negative span is
        // kept and then rejected below rather than replaced.
        var lookback = window ?? _rules.AttributionWindow;
        var id = _tokens.NormalizeIdentity(interfaceId);
        // id == null: a blank identity cannot scope anything, and inventing one would attribute
        // against an interface nobody named. IncidentAtUtc must be UTC (as everywhere in
        // provenance) — a local instant would be reinterpreted silently and find the wrong rows.
        if (id is null || lookback <= TimeSpan.Zero || incidentAtUtc.Kind != DateTimeKind.Utc
            || lookback.Ticks > incidentAtUtc.Ticks)
        {
            return new ChangeAttribution
            {
                InterfaceId = id ?? "",
                IncidentAtUtc = incidentAtUtc,
                Window = lookback,
                Verdict = ChangeAttributionVerdict.NotCovered,
            };
        }

        // This cannot underflow, because the guard above rejected any window longer than the
        // incident's tick count. For example, an incident at tick 100 with a 200-tick window would
        // otherwise throw here.
        var since = incidentAtUtc - lookback;
        var evidence = await _store.ReadChangeEvidenceAsync(id, since, incidentAtUtc, ct);

        // Each scope is filtered and sorted on its own, so a deployment-scoped change is never
        // folded into the interface list.
        var interfaceScoped = ToCandidates(evidence.InterfaceMarkers, incidentAtUtc);
        var deploymentScoped = ToCandidates(evidence.DeploymentMarkers, incidentAtUtc);

        // Found candidates decide the verdict whatever the store says about coverage. With none,
        // NoChangeInWindow means the window was recorded but held only baselines, future-dated rows or
        // nothing, and NotCovered means the store did not cover it.
        var verdict = interfaceScoped.Count + deploymentScoped.Count > 0
            ? ChangeAttributionVerdict.Attributed
            : evidence.Covered
                ? ChangeAttributionVerdict.NoChangeInWindow
                : ChangeAttributionVerdict.NotCovered;

        return new ChangeAttribution
        {
            InterfaceId = id,
            IncidentAtUtc = incidentAtUtc,
            Window = lookback,
            Verdict = verdict,
            InterfaceScoped = interfaceScoped,
            DeploymentScoped = deploymentScoped,
        };
    }

    /// <summary>
    /// Prior-vs-current comparison: a change is a real comparison of two recorded facts, so a
    /// baseline is skipped — there is no earlier fact to have changed. Future-dated rows are
    /// skipped too: clock skew on a recording host should not produce "changed after the incident".
    /// </summary>
    private static List<AttributedChange> ToCandidates(IReadOnlyList<ChangeMarker> markers, DateTime incidentAtUtc) =>
        markers
            .Where(m => !m.IsBaseline && m.ObservedAtUtc <= incidentAtUtc)
            .Select(m => new AttributedChange(m, incidentAtUtc - m.ObservedAtUtc))
            .OrderBy(c => c.Elapsed)
            .ToList();
}
