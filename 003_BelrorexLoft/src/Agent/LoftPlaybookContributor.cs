/*
 * Builds Loft's four Lumen playbooks, each a short chain of steps over the capability catalog.
 * Contribute first turns the catalog into an id-to-descriptor map through
 * LumenPlaybookFactory.Descriptors, then passes that one map to each builder. Every step is made
 * by LumenPlaybookFactory.Step from the map, a step key, a capability id, an instruction and the
 * keys the step depends on. Each playbook is a straight line: its first step depends on nothing
 * and each later step depends only on the one before it. All four declare
 * LumenPlaybookFactory.AllBands as their supported execution bands.
 */
namespace Belrorex.Loft.Agent;

using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>
/// Loft's declarative playbook contributor for Lumen. Every step resolves through
/// <see cref="LumenPlaybookFactory.Step"/>.
/// </summary>
public sealed class LoftPlaybookContributor : ILumenPlaybookContributor
{
    /// <summary>
    /// Public playbook ids, each reused as the Id of the playbook it names. Each is
    /// "loft.playbook." followed by a kebab-case name.
    /// </summary>
    public const string TriageAlertClusterId = "loft.playbook.triage-alert-cluster";
    public const string InvestigateDriftId = "loft.playbook.investigate-drift";
    public const string BuildEvidencePackId = "loft.playbook.build-evidence-pack";
    public const string DraftRemediationId = "loft.playbook.draft-remediation";

    public LumenProduct Product => LumenProduct.Loft;

    /// <summary>
    /// Returns the playbooks in a fixed order: triage, drift, evidence pack, remediation. The list
    /// is rebuilt on every call from whatever catalog is supplied.
    /// </summary>
    public IReadOnlyList<LumenPlaybook> Contribute(ILumenCapabilityCatalog capabilities)
    {
        // Computed once and shared by all four builders, so every step looks up its capability id
        // in the same map.
        var catalog = LumenPlaybookFactory.Descriptors(capabilities);
        return
        [
            BuildTriageAlertCluster(catalog),
            BuildInvestigateDrift(catalog),
            BuildEvidencePack(catalog),
            BuildDraftRemediation(catalog)
        ];
    }

    /// <summary>
    /// Four steps run as cluster, then rank, then correlate, then timeline. The keys cluster and
    /// correlate reappear in BuildEvidencePack with the same capability ids. Because dependsOn
    /// refers to these keys, renaming a key means updating any step that names it.
    /// </summary>
    private static LumenPlaybook BuildTriageAlertCluster(
        IReadOnlyDictionary<string, LumenCapabilityDescriptor> descriptors) => new()
    {
        Product = LumenProduct.Loft,
        Id = TriageAlertClusterId,
        Title = "Triage alert cluster",
        Summary = "Group the related alerts, rank the clusters by deterministic severity, trace the top cluster's correlation ids, and assemble the evidence timeline for operator disposition.",
        InputArtifactKind = "alert-window",
        SupportedExecutionBands = LumenPlaybookFactory.AllBands,
        Steps =
        [
            LumenPlaybookFactory.Step(descriptors, "cluster", "loft.cluster-findings",
                "Group the related alerts into clusters, preserving each original finding", dependsOn: []),
            LumenPlaybookFactory.Step(descriptors, "rank", "loft.triage",
                "Rank the clusters by deterministic severity and interface impact", dependsOn: ["cluster"]),
            LumenPlaybookFactory.Step(descriptors, "correlate", "loft.trace-correlation",
                "Trace the top cluster's correlation ids across locally available events", dependsOn: ["rank"]),
            LumenPlaybookFactory.Step(descriptors, "timeline", "loft.evidence-pack",
                "Assemble the evidence timeline for operator disposition; disposition stays a human product action",
                dependsOn: ["correlate"])
        ]
    };

    /// <summary>
    /// Three steps run as compare, then traffic, then next-checks. The last step uses the
    /// remediation-draft capability, but its instruction limits it to a reviewable checklist that
    /// executes nothing.
    /// </summary>
    private static LumenPlaybook BuildInvestigateDrift(
        IReadOnlyDictionary<string, LumenCapabilityDescriptor> descriptors) => new()
    {
        Product = LumenProduct.Loft,
        Id = InvestigateDriftId,
        Title = "Investigate drift",
        Summary = "Compare current behavior against the selected deterministic baseline, cite the affected traffic behind each changed dimension, and draft the next checks as a reviewable checklist.",
        InputArtifactKind = "drift-window",
        SupportedExecutionBands = LumenPlaybookFactory.AllBands,
        Steps =
        [
            LumenPlaybookFactory.Step(descriptors, "compare", "loft.baseline-drift",
                "Compare current behavior against the selected deterministic baseline and isolate the changed dimensions",
                dependsOn: []),
            LumenPlaybookFactory.Step(descriptors, "traffic", "loft.patterns",
                "Cite the affected traffic patterns behind each changed dimension", dependsOn: ["compare"]),
            LumenPlaybookFactory.Step(descriptors, "next-checks", "loft.remediation-draft",
                "Draft the next checks as a reviewable checklist; nothing executes",
                dependsOn: ["traffic"])
        ]
    };

    /// <summary>
    /// Shares its first two steps, cluster and then correlate, with the triage playbook but has no
    /// rank step. Correlation therefore depends directly on clustering, covering the findings in
    /// scope rather than a top-ranked cluster, and assemble ends the chain with the evidence-pack
    /// capability.
    /// </summary>
    private static LumenPlaybook BuildEvidencePack(
        IReadOnlyDictionary<string, LumenCapabilityDescriptor> descriptors) => new()
    {
        Product = LumenProduct.Loft,
        Id = BuildEvidencePackId,
        Title = "Build evidence pack",
        Summary = "Group the findings in scope, correlate the referenced messages and interface events, and assemble the timeline and findings into a locally exported evidence pack.",
        InputArtifactKind = "evidence-window",
        SupportedExecutionBands = LumenPlaybookFactory.AllBands,
        Steps =
        [
            LumenPlaybookFactory.Step(descriptors, "cluster", "loft.cluster-findings",
                "Group the findings in scope, preserving the original evidence references", dependsOn: []),
            LumenPlaybookFactory.Step(descriptors, "correlate", "loft.trace-correlation",
                "Correlate the referenced messages and interface events across the evidence window",
                dependsOn: ["cluster"]),
            LumenPlaybookFactory.Step(descriptors, "assemble", "loft.evidence-pack",
                "Assemble the timeline and findings into a locally exported evidence pack",
                dependsOn: ["correlate"])
        ]
    };

    /// <summary>
    /// The shortest chain: evidence, then draft. Drafting depends on the evidence step so that the
    /// draft rests on an assembled pack. It shares the evidence-window input kind with
    /// BuildEvidencePack.
    /// </summary>
    private static LumenPlaybook BuildDraftRemediation(
        IReadOnlyDictionary<string, LumenCapabilityDescriptor> descriptors) => new()
    {
        Product = LumenProduct.Loft,
        Id = DraftRemediationId,
        Title = "Draft remediation",
        Summary = "Assemble the incident evidence pack that grounds the draft, then draft proposed actions, owners, and rollback checks for human handoff; no execution.",
        InputArtifactKind = "evidence-window",
        SupportedExecutionBands = LumenPlaybookFactory.AllBands,
        Steps =
        [
            LumenPlaybookFactory.Step(descriptors, "evidence", "loft.evidence-pack",
                "Assemble the incident evidence pack that grounds the draft", dependsOn: []),
            LumenPlaybookFactory.Step(descriptors, "draft", "loft.remediation-draft",
                "Draft proposed actions, owners, and rollback checks for human handoff; no execution",
                dependsOn: ["evidence"])
        ]
    };
}
