namespace Belrorex.Loft.Provenance;

/// <summary>
/// The answer to "what changed near this incident?".
///
/// <para><b>Interface scope and deployment scope are held apart and presented together rather
/// than merged.</b> Changes recorded on the interface's own rows answer one question; changes
/// recorded per subject (a deployment envelope, a native runtime, another partner's namespace on a
/// shared transport) answer another. Both lists are kept so the caller can tell them apart, and
/// <see cref="AllCandidates"/> combines them when the distinction does not matter.</para>
/// </summary>
public sealed record ChangeAttribution
{
    /// <summary>
    /// The service stores the normalized identity here, not the caller's raw string. When
    /// normalization returns null, it stores the empty string, and the result then carries no
    /// candidates and a NotCovered verdict.
    /// </summary>
    public required string InterfaceId { get; init; }

    /// <summary>
    /// This is echoed exactly as passed, even when it was rejected for not being UTC, so a
    /// NotCovered result can be traced to a Kind here. Each candidate's Elapsed is measured back
    /// from this instant.
    /// </summary>
    public required DateTime IncidentAtUtc { get; init; }

    /// <summary>The window actually used — the caller's, or the service default when unset.</summary>
    public required TimeSpan Window { get; init; }

    /// <summary>
    /// How the attribution landed: <see cref="ChangeAttributionVerdict.Covered"/> when at least one
    /// candidate was found; otherwise whether the recorded evidence covered the window at all.
    /// </summary>
    public required ChangeAttributionVerdict Verdict { get; init; }

    /// <summary>
    /// Changes observed on the interface's own rows, nearest first.
    /// </summary>
    public IReadOnlyList<AttributedChange> InterfaceScoped { get; init; } = Array.Empty<AttributedChange>();

    /// <summary>
    /// Changes observed per-subject rather than per-interface — a deployment envelope, an unsigned
    /// native runtime, another partner's namespace on a shared transport. Always consulted.
    /// </summary>
    public IReadOnlyList<AttributedChange> DeploymentScoped { get; init; } = Array.Empty<AttributedChange>();

    /// <summary>
    /// Everything, nearest first. One call answers "what changed near this breaker" without the
    /// caller remembering which scope means what.
    /// </summary>
    public IReadOnlyList<AttributedChange> AllCandidates =>
        InterfaceScoped.Concat(DeploymentScoped).OrderBy(c => c.Elapsed).ToList();

    /// <summary>Candidates whose marker is on our own side — likely our own change.</summary>
    public IReadOnlyList<AttributedChange> OwnSide => AllCandidates.Where(c => c.Marker.Side == ChangeSide.OwnSide).ToList();

    /// <summary>Candidates on the counterparty's side.</summary>
    public IReadOnlyList<AttributedChange> PartnerSide => AllCandidates.Where(c => c.Marker.Side == ChangeSide.PartnerSide).ToList();

    /// <summary>The closest change in either scope, when there is one.</summary>
    public AttributedChange? NearestChange => AllCandidates.FirstOrDefault();
}
