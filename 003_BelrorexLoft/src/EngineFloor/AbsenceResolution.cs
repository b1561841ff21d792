using System.Collections.Generic;

namespace Belrorex.Loft.EngineFloor;

/// <summary>
/// The resolver's verdict on <em>why</em> a flock is silent — a
/// cited, ranked, structured identification of the silence's cause, produced
/// by <see cref="AbsenceResolver"/> as a PURE FUNCTION of an
/// <see cref="AbsenceEvidence"/> snapshot.
///
/// <para><b>Convention — resolution AFTER certainty.</b> The
/// resolver is the second inference step in the chain doctrine
/// (<see cref="Witness.ChainOutcome"/>): present evidence →
/// <strong>identified cause (with confidence)</strong> → classified
/// reconcile action (<see cref="AbsenceClassification"/>) → OPERATOR GATE
/// (<see cref="OversightPolicy"/>: an absence verdict is ALWAYS
/// policy-surfaced, NEVER self-played) → application only.</para>
///
/// <para><b>"I waited and you never spoke" closed by presumption is the
/// anti-goal.</b> This record REFUSES the closer-word
/// presumption: <see cref="Reason"/> names the fault ONLY when
/// <see cref="Confidence"/> is <see cref="ResolutionConfidence.Definite"/>
/// on NAMED second-order evidence; an evidence-short verdict is FORCED to
/// an explicit <see cref="AbsenceCause.Unresolved"/> verdict stating WHAT
/// is missing (<see cref="UnobservedSignals"/>) and the single re-engagement
/// Question whose answer would settle certainty. <em>Short or contradictory
/// evidence never yields a clean cause and never an invented one.</em></para>
///
/// <para><b>The local/remote unknown names a package DEFECT.</b>
/// <see cref="NamesALocalFault"/> is false exactly when the verdict EXCUSES
/// the local flock — the case the chaos-reconcile captain killed despite
/// the +24h margin held, because "remote and unknown" closed scored as
/// local fault.</para>
/// </summary>
/// <param name="Cause">The single named cause (the DAG-dominant contributor +
/// confidence). <see cref="AbsenceCause.Unresolved"/> is the only cause
/// under <see cref="ResolutionConfidence.Insufficient"/>. Never
/// <see cref="AbsenceCause.Undetermined"/> — the resolver reaches a verdict
/// (possibly an Unresolved one).</param>
/// <param name="Reason">The cited one-liner stating the identified cause ON
/// NAMED SECOND-ORDER EVIDENCE, or — under
/// <see cref="ResolutionConfidence.Insufficient"/> — stating WHAT is
/// missing and the re-engagement Question. Every claim names its signal.</param>
/// <param name="Confidence">The resolver's confidence tier — the certainty
/// the operator weighs before the oversight gate.</param>
/// <param name="CitedSignals">The named second-order signal(s) the verdict
/// cites by their <see cref="AbsenceSignalKind"/> directive names — the
/// goal's "cited". A <see cref="AbsenceCause.LocalIndicatorsSilent"/>
/// naming a dead package must name the process/restart signal
/// (<see cref="AbsenceSignalKind.PackageIndicatorsSilent"/> →
/// <see cref="AbsenceSignalKind.WorkerProcessDown"/>) — not bare silence.
/// Never null; empty on an insufficient verdict.</param>
/// <param name="ContributingFactors">Strictly-lower causes the DAG says contribute
/// (the dominant cause drags its own contributors into scope). Never null;
/// empty when the verdict names none or is insufficient.</param>
/// <param name="UnobservedSignals">Under
/// <see cref="ResolutionConfidence.Insufficient"/>, the named missing
/// evidence that caps the verdict — the specifics the re-engagement Question
/// and the operator must weigh. Never null; empty under any non-insufficient
/// verdict (a resolved verdict names what it CITES instead, in
/// <see cref="CitedSignals"/>).</param>
public sealed record AbsenceResolution(
    AbsenceCause Cause,
    string Reason,
    ResolutionConfidence Confidence,
    IReadOnlyList<string> CitedSignals,
    IReadOnlyList<AbsenceCause> ContributingFactors,
    IReadOnlyList<string> UnobservedSignals)
{
    /// <summary>
    /// <strong>THE UNKNOWN-IS-LOCAL-DEFECT INVARIANT</strong> (
    /// chaos-reconcile captain scenario 1): false exactly when this verdict
    /// EXCUSES the local flock — the cause is
    /// <see cref="AbsenceCause.PartnerSilent"/> (remote response
    /// awaited). Every other cause
    /// (<see cref="AbsenceCause.LocalFaulted"/>,
    /// <see cref="AbsenceCause.FileChannelQuiet"/>,
    /// <see cref="AbsenceCause.MissingData"/>, the unexplained
    /// <see cref="AbsenceCause.Undetermined"/>, and
    /// <see cref="AbsenceCause.Unresolved"/>) names a local / unclassifiable
    /// defect — "remote and UNKNOWN" is NOT weaker than "local and faulted",
    /// the inversion the captain killed. Note that
    /// <see cref="AbsenceCause.Undetermined"/> DOES name a local defect: the
    /// ladder could not classify the non-engagement or the response, and
    /// presuming the partner silent is exactly the closer-word presumption.
    /// </summary>
    public bool NamesALocalFault =>
        Cause is not AbsenceCause.PartnerSilent;
}
