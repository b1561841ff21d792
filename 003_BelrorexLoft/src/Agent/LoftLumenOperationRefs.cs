namespace Belrorex.Loft.Agent;

/// <summary>
/// The Loft operations behind Lumen capabilities. Core only sees these as opaque references; the
/// Loft playbook steps name them, and each maps onto one Loft agent tool.
/// </summary>
public static class LoftLumenOperationRefs
{
    /// <summary>Rank the flagged messages of an alert window by severity (tool <c>loft_triage</c>).</summary>
    public const string TriageAlertCluster = "loft.triage";

    /// <summary>Compare behaviour against the interface baseline (tool <c>loft_baseline_drift</c>).</summary>
    public const string InvestigateBaselineDrift = "loft.baseline-drift";

    /// <summary>Recurring failure patterns over a window (tool <c>loft_patterns</c>).</summary>
    public const string MatchingPatterns = "loft.patterns";

    /// <summary>Trace a patient, account or control id across interfaces (tool <c>loft_trace</c>).</summary>
    public const string TraceCorrelation = "loft.trace-correlation";

    /// <summary>Assemble a local evidence pack (tool <c>loft_evidence_pack</c>).</summary>
    public const string ExportEvidencePack = "loft.evidence-pack";

    /// <summary>Draft a remediation checklist for a deviation (tool <c>loft_remediation_draft</c>).</summary>
    public const string DraftProposedActions = "loft.remediation-draft";

    /// <summary>Group findings into clusters that point at maintenance work (tool <c>loft_cluster_findings</c>).</summary>
    public const string IdentifyMaintenanceCandidates = "loft.cluster-findings";
}
