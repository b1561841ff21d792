namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>
/// The tools each product's <see cref="Interfaces.Intelligence.IAgentToolExecutor"/> runs, described for
/// the model (names and arguments as the executors read them).
/// </summary>
public static class AgentToolCatalog
{
    private static readonly AgentToolParameter Since = new("since", "string", "Window to look back over, e.g. 24h or 7d.");
    private static readonly AgentToolParameter Path = new("path", "string", "Interface path to limit the search to.");

    private static readonly AgentToolDescriptor SemanticReview = new("semantic_review",
        "Run the clinical-sense checks over an HL7 message and list the advisory findings.",
        [new("message", "string", "The HL7 v2 message to review.")]);

    private static readonly IReadOnlyList<AgentToolDescriptor> Loft =
    [
        new("loft_triage", "Rank the flagged messages of an alert window by severity.",
            [Since, new("severity", "string", "Lowest severity to include: info, warning or error."), Path,
             new("limit", "integer", "Most entries to list (1-100).")]),
        new("loft_patterns", "List recurring failure patterns over a window.",
            [Since, new("minOccurrences", "integer", "Fewest occurrences that make a pattern."), Path]),
        new("loft_cluster_findings", "Group findings into clusters that point at maintenance work.",
            [Since, Path, new("minClusterSize", "integer", "Fewest findings in a cluster."),
             new("limit", "integer", "Most clusters to list (1-50).")]),
        new("loft_baseline_drift", "Compare interface behaviour against its baseline.",
            [Since, new("interfaceId", "string", "Interface to check."),
             new("severity", "string", "Lowest deviation severity: info, warning or critical.")]),
        new("loft_trace", "Trace a patient, account or control id across interfaces.",
            [Since, new("patientId", "string", "Patient id."), new("accountNumber", "string", "Account number."),
             new("controlId", "string", "Message control id.")]),
        new("loft_evidence_pack", "Assemble a local evidence pack.",
            [Since, Path, new("patientId", "string", "Patient id to limit the pack to.")]),
        new("loft_remediation_draft", "Draft a remediation checklist for a deviation.",
            [new("fingerprintKey", "string", "Fingerprint of the deviation."), new("interfaceId", "string", "Interface of the deviation.")]),
        SemanticReview,
    ];

    private static readonly AgentToolParameter SourceAdapter = new("sourceAdapter", "string", "Source EHR adapter, e.g. centricity.");

    private static readonly AgentToolParameter Resources = new("resources", "array", "FHIR resource types to cover, e.g. [\"Patient\"].");

    private static readonly IReadOnlyList<AgentToolDescriptor> Migrate =
    [
        new("migrate_assess_source", "Assess the source EHR data for migration.",
            [SourceAdapter, Resources, new("rowsPerResource", "integer", "Sample rows per resource.")]),
        new("migrate_draft_mapping", "Draft the source-to-FHIR mapping plan.", [SourceAdapter, Resources]),
        new("migrate_convert_sample", "Convert a sample of source rows to FHIR resources.",
            [SourceAdapter, Resources, new("maximumResources", "integer", "Most resources to convert.")]),
        new("migrate_explain_exceptions", "Explain the exceptions of the last export.", []),
        new("migrate_analyze_reconciliation", "Analyse the reconciliation of source and exported counts.", []),
        new("migrate_cutover_readiness", "Assess whether the migration is ready for cutover.", []),
    ];

    /// <summary>The tools of <paramref name="product"/>.</summary>
    public static IReadOnlyList<AgentToolDescriptor> For(AgentProduct product) => product switch
    {
        AgentProduct.Loft => Loft,
        AgentProduct.Migrate => Migrate,
        _ => [],
    };
}
