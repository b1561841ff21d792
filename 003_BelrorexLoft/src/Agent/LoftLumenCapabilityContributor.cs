/*
 * Publishes a fixed catalog of seven Loft capability descriptors for Lumen, built once in the
 * constructor and returned unchanged by GetCapabilities. Each entry goes through Descriptor, which
 * fills in the per-capability values (id, operation ref, artifacts, effect, data classes, loci,
 * model needs and cost) and stamps the rest with the same defaults. Descriptor then asks
 * Projection to mark each of four surfaces Available or Unavailable. The five engine-side entries
 * need no model, cost Free and name bridge, CLI and MCP twins. The two drafting entries need a
 * structured-output model, cost Low and are provider-metered.
 */
namespace Belrorex.Loft.Agent;

using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>
/// Loft's declarative capability contributor for Lumen. Every descriptor names a Loft
/// engine <c>OperationRef</c> Core never sees; the generic operation uses no Loft
/// handler/capability vocabulary (ARCHITECTURE.md "Agent capability mode contract").
/// </summary>
public sealed class LoftLumenCapabilityContributor : ILumenCapabilityContributor
{
    /// <summary>
    /// Placements for work done by the engine itself, either hosted or on a local engine. This one
    /// array instance is shared by the five deterministic descriptors, so changing its contents
    /// would change all five of them.
    /// </summary>
    private static readonly LumenTopology[] EngineLoci =
        [LumenTopology.Hosted, LumenTopology.LocalEngine];

    /// <summary>
    /// Adds LocalModel to the engine placements. Only the two model-backed drafting capabilities
    /// use it, so they can also run where only a local model is present.
    /// </summary>
    private static readonly LumenTopology[] ModelLoci =
        [LumenTopology.Hosted, LumenTopology.LocalEngine, LumenTopology.LocalModel];

    /// <summary>
    /// Model requirement for the drafting capabilities: the chosen model must support structured
    /// output. The engine-side entries instead each pass a fresh, empty LumenModelRequirements.
    /// </summary>
    private static readonly LumenModelRequirements StructuredModel = new()
    {
        RequiredCapabilities = [LumenModelCapabilityClass.StructuredOutput]
    };

    /// <summary>
    /// Built once per instance, and GetCapabilities hands back this same list on every call.
    /// </summary>
    private readonly IReadOnlyList<LumenCapabilityDescriptor> _capabilities;

    public LoftLumenCapabilityContributor()
    {
        // LumenCostClass is passed by position after named arguments. C# allows this only because
        // every earlier named argument sits in its own parameter slot, so reordering those
        // arguments would stop this compiling. No entry passes app, so every entry's Application
        // projection comes out Unavailable. The last two entries also pass no bridge, cli or mcp,
        // which leaves all four of their surfaces Unavailable.
        _capabilities =
        [
            Descriptor(
                "loft.triage.alert-cluster",
                LoftLumenOperationRefs.TriageAlertCluster,
                taskFamilies: ["triage", "classification"],
                inputs: ["finding[]"],
                outputs: ["finding-report"],
                effect: LumenCapabilityEffect.ReadOnly,
                dataClasses: [],
                loci: EngineLoci,
                model: new LumenModelRequirements(),
                LumenCostClass.Free,
                bridge: "GET /api/findings",
                cli: "belrorex-loft report --format json",
                mcp: "loft_findings_list"),
            Descriptor(
                "loft.interface.investigate-drift",
                LoftLumenOperationRefs.InvestigateBaselineDrift,
                taskFamilies: ["triage", "classification"],
                inputs: ["baseline", "observation-window"],
                outputs: ["drift-report"],
                effect: LumenCapabilityEffect.ReadOnly,
                dataClasses: [],
                loci: EngineLoci,
                model: new LumenModelRequirements(),
                LumenCostClass.Free,
                bridge: "GET /api/baselines/{id}/drift",
                cli: "belrorex-loft baseline drift",
                mcp: "loft_baseline_drift"),
            Descriptor(
                "loft.interface.matching-patterns",
                LoftLumenOperationRefs.MatchingPatterns,
                taskFamilies: ["monitoring", "triage"],
                inputs: ["observation-window"],
                outputs: ["pattern-list"],
                effect: LumenCapabilityEffect.ReadOnly,
                dataClasses: [],
                loci: EngineLoci,
                model: new LumenModelRequirements(),
                LumenCostClass.Free,
                bridge: "GET /api/patterns",
                cli: "belrorex-loft patterns",
                mcp: "loft_patterns_list"),
            Descriptor(
                "loft.raw-evidence.trace-correlation",
                LoftLumenOperationRefs.TraceCorrelation,
                taskFamilies: ["forensics", "triage"],
                inputs: ["correlation-ref"],
                outputs: ["artifact-bundle"],
                effect: LumenCapabilityEffect.ReadOnly,
                dataClasses: [],
                loci: EngineLoci,
                model: new LumenModelRequirements(),
                LumenCostClass.Free,
                bridge: "GET /api/correlations/{correlationId}/trace",
                cli: "belrorex-loft correlation trace",
                mcp: "loft_trace_correlation"),
            Descriptor(
                "loft.evidence.export-pack",
                LoftLumenOperationRefs.ExportEvidencePack,
                taskFamilies: ["reporting", "evidence"],
                inputs: ["findings", "events", "evidence"],
                outputs: ["evidence-artifact"],
                effect: LumenCapabilityEffect.LocalWrite,
                dataClasses: [LumenDataClass.Sensitive],
                loci: EngineLoci,
                model: new LumenModelRequirements(),
                LumenCostClass.Free,
                bridge: "POST /api/evidence/export",
                cli: "belrorex-loft evidence export",
                mcp: "loft_evidence_export"),
            Descriptor(
                "loft.remediation.draft-proposed-actions",
                LoftLumenOperationRefs.DraftProposedActions,
                taskFamilies: ["remediation", "drafting"],
                inputs: ["incident-evidence"],
                outputs: ["remediation-draft"],
                effect: LumenCapabilityEffect.ProviderMetered,
                dataClasses: [LumenDataClass.Sensitive],
                loci: ModelLoci,
                model: StructuredModel,
                LumenCostClass.Low),
            Descriptor(
                "loft.triage.maintenance-candidates",
                LoftLumenOperationRefs.IdentifyMaintenanceCandidates,
                taskFamilies: ["triage", "planning"],
                inputs: ["finding[]"],
                outputs: ["remediation-draft"],
                effect: LumenCapabilityEffect.ProviderMetered,
                dataClasses: [LumenDataClass.Sensitive],
                loci: ModelLoci,
                model: StructuredModel,
                LumenCostClass.Low)
        ];
    }

    public IReadOnlyList<LumenCapabilityDescriptor> GetCapabilities() => _capabilities;

    /// <summary>
    /// Only the arguments vary between capabilities. Product Loft, Standard entitlement, dry-run
    /// support, no approval or verification, provider-retryable retries and Reachable availability
    /// are the same for every descriptor. Projections are always listed once per surface, in the
    /// order Application, Bridge, Cli, Mcp.
    /// </summary>
    private LumenCapabilityDescriptor Descriptor(
        string id,
        string operationRef,
        IReadOnlyList<string> taskFamilies,
        IReadOnlyList<string> inputs,
        IReadOnlyList<string> outputs,
        LumenCapabilityEffect effect,
        IReadOnlyList<LumenDataClass> dataClasses,
        IReadOnlyList<LumenTopology> loci,
        LumenModelRequirements model,
        LumenCostClass cost,
        string? bridge = null,
        string? cli = null,
        string? mcp = null,
        string? app = null) => new()
    {
        Id = id,
        Product = LumenProduct.Loft,
        OperationRef = operationRef,
        TaskFamilies = taskFamilies,
        InputArtifacts = inputs,
        OutputArtifacts = outputs,
        Effect = effect,
        Entitlement = LumenEntitlement.Standard,
        DataClasses = dataClasses,
        AllowedLoci = loci,
        RequiredCapabilities = model,
        CostClass = cost,
        SupportsDryRun = true,
        RequiresApproval = false,
        RequiresVerification = false,
        RetryContract = LumenRetryContract.ProviderRetryable,
        Availability = LumenCapabilityAvailability.Reachable,
        Projections =
        [
            Projection(LumenProjectionSurface.Application, app,
                "not-in-current-agent-roster"),
            Projection(LumenProjectionSurface.Bridge, bridge,
                "no-standalone-bridge-operation"),
            Projection(LumenProjectionSurface.Cli, cli,
                "no-cli-operation-twin"),
            Projection(LumenProjectionSurface.Mcp, mcp,
                "no-mcp-operation-twin")
        ]
    };

    /// <summary>
    /// A non-null name marks the surface Available under that name and leaves Reason unset. A null
    /// name marks it Unavailable and records the reason instead. For example,
    /// loft.triage.alert-cluster gets Bridge Available as "GET /api/findings" but Application
    /// Unavailable with "not-in-current-agent-roster".
    /// </summary>
    private LumenCapabilityProjection Projection(
        LumenProjectionSurface surface,
        string? name,
        string reason) => name is not null
        ? new LumenCapabilityProjection
        {
            Surface = surface,
            State = LumenProjectionState.Available,
            Name = name
        }
        : new LumenCapabilityProjection
        {
            Surface = surface,
            State = LumenProjectionState.Unavailable,
            Reason = reason
        };
}
