/*
 * Turns verified subscription facts into a per-request set of capability strings. Evaluate screens
 * each fact by revocation and status, resolves it to a canonical or grandfathered product/tier
 * mapping depending on its catalog metadata, and checks its quantity. It then unions the mapped
 * capabilities and keeps the largest quantity for each one. A closing pass withholds any
 * capability whose prerequisite was not granted, and the resulting EntitlementSnapshot records why
 * each fact was granted or rejected. EvaluateLegacyTier maps a named tier straight to a fixed
 * capability list.
 */
using System.Linq;

namespace Belrorex.Bridge.Services.Billing;

/// <summary>Request-local verified entitlement facts and derived capabilities.</summary>
public sealed record EntitlementSnapshot(
    string ContractVersion,
    string ContractDigest,
    string CatalogVersion,
    string CatalogDigest,
    string StripeEnvironment,
    IReadOnlySet<string> Capabilities,
    IReadOnlyDictionary<string, int> QuantityByCapability,
    bool PartialRefundReview,
    IReadOnlyList<EvaluatedEntitlementFact> Facts)
{
    /// <summary>
    /// Extra capabilities set through init after evaluation; they count for Has and
    /// EffectiveCapabilities but never appear in Capabilities or QuantityByCapability.
    /// </summary>
    public IReadOnlySet<string> BetaCapabilities { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// With no beta capabilities this returns the granted set itself; otherwise each read builds a
    /// fresh ordinal union.
    /// </summary>
    public IReadOnlySet<string> EffectiveCapabilities =>
        BetaCapabilities.Count == 0
            ? Capabilities
            : new HashSet<string>(Capabilities.Concat(BetaCapabilities), StringComparer.Ordinal);

    /// <summary>
    /// Checks both sets directly, giving the same answer as EffectiveCapabilities.Contains without
    /// building the union.
    /// </summary>
    public bool Has(string capability) => Capabilities.Contains(capability) || BetaCapabilities.Contains(capability);

    /// <summary>
    /// Baseline snapshot stamped with the contract constants, with no capabilities, quantities,
    /// review flag or facts; EvaluateLegacyTier starts from it with a with-expression.
    /// </summary>
    public static EntitlementSnapshot Empty(string environment) => new(
        EntitlementCapabilityContract.ContractVersion,
        EntitlementCapabilityContract.ContractDigest,
        EntitlementCapabilityContract.CatalogVersion,
        EntitlementCapabilityContract.CatalogDigest,
        environment,
        new HashSet<string>(StringComparer.Ordinal),
        new Dictionary<string, int>(StringComparer.Ordinal),
        false,
        Array.Empty<EvaluatedEntitlementFact>());
}

/// <summary>The exact Subscription + Price + Refund + Dispute runtime keys.</summary>
public sealed class EntitlementCapabilityContract
{
    public const string ContractVersion = "2026-08-2";
    public const string ContractDigest = "12b5db60e1f2a2abe5d2dad7ee72d8249cd12d901bffad5f410a2eb7e3d95461";
    public const string CatalogVersion = "2026-08-candidate.2";
    public const string CatalogDigest = "73ad81879e54854456fa6cff4f9e36ef7daf621d1af519b3ff27378c97bba6f9";
    public const int GracePeriodDays = 7;
    public const string PostPro = "post:pro";
    public const string PostAgentic = "post:agentic";
    public const string ConformRecurring = "conform:recurring";
    public const string FlockPro = "flock:pro";
    public const string FlockAutomation = "flock:automation";
    public const string LoftMonitor = "loft:monitor";
    public const string LoftIntelligence = "loft:intelligence";
    public const string MigrateCommercial = "migrate:commercial";
    public const string EnterpriseControls = "enterprise:controls";
    public const string PlatformEnterprise = "platform:enterprise";

    /// <summary>
    /// The enterprise legacy tier and the platform-enterprise grandfathered mapping grant this
    /// whole list.
    /// </summary>
    public static IReadOnlyList<string> AllCapabilities { get; } =
    [
        PostPro, PostAgentic, ConformRecurring, FlockPro, FlockAutomation, LoftMonitor, LoftIntelligence,
        MigrateCommercial, EnterpriseControls, PlatformEnterprise,
    ];

    /// <summary>
    /// Used only for facts whose catalog version, digest and environment all match; lookup matches
    /// Product and Tier, and the first match wins.
    /// </summary>
    public static IReadOnlyList<EntitlementMapping> CanonicalMappings { get; } =
    [
        new("post.pro:month", "post", "pro", [PostPro]),
        new("post.pro:year", "post", "pro-annual", [PostPro]),
        new("post.agentic:month", "post", "agentic", [PostPro, PostAgentic]),
        new("post.agentic:year", "post", "agentic-annual", [PostPro, PostAgentic]),
        new("conform.recurring:month", "conform", "recurring-compliance", [ConformRecurring]),
        new("conform.recurring:year", "conform", "recurring-compliance-annual", [ConformRecurring]),
        new("flock.pro:month", "flock", "pro", [FlockPro], 1, 1),
        new("flock.pro:year", "flock", "pro-annual", [FlockPro], 1, 1),
        new("flock.automation:month", "flock", "automation", [FlockPro, FlockAutomation]),
        new("flock.automation:year", "flock", "automation-annual", [FlockPro, FlockAutomation]),
        new("loft.monitor:month", "loft", "monitor", [LoftMonitor]),
        new("loft.monitor:year", "loft", "monitor-annual", [LoftMonitor]),
        new("loft.intelligence:month", "loft-intelligence", "intelligence", [LoftIntelligence]),
        new("loft.intelligence:year", "loft-intelligence", "intelligence-annual", [LoftIntelligence]),
    ];

    /// <summary>
    /// Fallback for facts that carry none of the three catalog fields; entries here are matched on
    /// Product and Tier with no environment or catalog check.
    /// </summary>
    public static IReadOnlyList<EntitlementMapping> GrandfatheredMappings { get; } =
    [
        new("post:pro", "post", "pro", [PostPro], 1, 1),
        new("post:pro-annual", "post", "pro-annual", [PostPro], 1, 1),
        new("post:enterprise", "post", "enterprise", [PostPro], 1, 1),
        new("agentic:seat", "agentic", "seat", [PostPro, PostAgentic]),
        new("flock:pro", "flock", "pro", [FlockPro], 1, 1),
        new("flock:enterprise", "flock", "enterprise", [FlockPro, FlockAutomation]),
        new("loft:loft-watch", "loft", "loft-watch", [LoftMonitor]),
        new("loft:loft-insight", "loft", "loft-insight", [LoftMonitor, LoftIntelligence]),
        new("loft:loft-command", "loft", "loft-command", [LoftMonitor, LoftIntelligence]),
        new("loft:enterprise", "loft", "enterprise", [LoftMonitor, LoftIntelligence]),
        new("migrate:pro", "migrate", "pro", [MigrateCommercial]),
        new("migrate:enterprise", "migrate", "enterprise", [MigrateCommercial]),
        new("migrate:assessment", "migrate", "assessment", [MigrateCommercial]),
        new("migrate:engagement", "migrate", "engagement", [MigrateCommercial]),
        new("migrate:license", "migrate", "license", [MigrateCommercial]),
        new("conform:recurring-compliance", "conform", "recurring-compliance", [ConformRecurring]),
        new("enterprise-controls:seat", "enterprise-controls", "seat", [EnterpriseControls]),
        new("enterprise-controls:enterprise", "enterprise-controls", "enterprise", [EnterpriseControls]),
        new("platform-enterprise:platform-enterprise", "platform-enterprise", "platform-enterprise", AllCapabilities),
    ];

    /// <summary>
    /// Pairs each product name with the single capability that stands for it.
    /// </summary>
    public static IReadOnlyList<ProductRequirement> ProductRequirements { get; } =
    [
        new("post", PostPro),
        new("agentic", PostAgentic),
        new("conform", ConformRecurring),
        new("flock", FlockPro),
        new("loft", LoftMonitor),
        new("loft-intelligence", LoftIntelligence),
        new("migrate", MigrateCommercial),
        new("enterprise-controls", EnterpriseControls),
        new("platform-enterprise", PlatformEnterprise),
    ];

    /// <summary>
    /// Each entry names a capability and the one it depends on; Evaluate drops the first when the
    /// second is absent.
    /// </summary>
    public static IReadOnlyList<CapabilityPrerequisite> CapabilityPrerequisites { get; } =
    [
        new(PostAgentic, PostPro),
        new(FlockAutomation, FlockPro),
        new(LoftIntelligence, LoftMonitor),
    ];

    /// <summary>
    /// Tier lookup ignores case, so Enterprise and ENTERPRISE both resolve to AllCapabilities.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> LegacyTierMappings { get; } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["professional"] =
            [
                PostPro, PostAgentic, ConformRecurring, FlockPro, LoftMonitor, LoftIntelligence, MigrateCommercial,
            ],
            ["enterprise"] = AllCapabilities,
        };

    public EntitlementSnapshot EvaluateLegacyTier(string tier, string environment = "development_uat")
    {
        // Null, blank or unknown tiers yield an empty snapshot rather than an error; the tier is
        // trimmed first, so " professional " matches.
        if (string.IsNullOrWhiteSpace(tier) || !LegacyTierMappings.TryGetValue(tier.Trim(), out var capabilities))
            return EntitlementSnapshot.Empty(environment);

        // Only the capability set changes, so quantities and the fact list stay empty on this
        // path.
        return EntitlementSnapshot.Empty(environment) with
        {
            Capabilities = new HashSet<string>(capabilities, StringComparer.Ordinal),
        };
    }

    public EntitlementSnapshot Evaluate(
        IEnumerable<SubscriptionEntitlementFact> facts,
        string expectedEnvironment,
        DateTimeOffset? now = null)
    {
        // Injecting now makes trial and grace checks deterministic; otherwise one UTC reading is
        // used for every fact.
        var asOf = now ?? DateTimeOffset.UtcNow;
        var capabilities = new HashSet<string>(StringComparer.Ordinal);
        var quantities = new Dictionary<string, int>(StringComparer.Ordinal);
        var evaluation = new List<EvaluatedEntitlementFact>();
        // Each fact gets exactly one evaluation entry, granted or rejected, in input order.
        foreach (var fact in facts)
        {
            // Revocation and status are checked before the catalog, so a revoked fact reports
            // revoked even if its offer is also unknown.
            var statusDisposition = StatusDisposition(fact, asOf);
            if (statusDisposition is not null)
            {
                evaluation.Add(new(fact, statusDisposition, []));
                continue;
            }
            var (mapping, rejection) = ResolveMapping(fact, expectedEnvironment);
            if (mapping is null)
            {
                // The rejection names the first failed catalog check; a fact that passes them all
                // but matches no mapping reports unknown_offer.
                evaluation.Add(new(fact, rejection ?? "unknown_offer", []));
                continue;
            }
            // A missing quantity is rejected outright; the bounds are inclusive, so a quantity
            // equal to MinimumQuantity or MaximumQuantity passes.
            if (fact.Quantity is null || fact.Quantity < mapping.MinimumQuantity || fact.Quantity > mapping.MaximumQuantity)
            {
                evaluation.Add(new(fact, "invalid_quantity", []));
                continue;
            }
            foreach (var capability in mapping.Capabilities)
            {
                capabilities.Add(capability);
                // Quantities are not summed: if one fact grants post:pro with quantity 3 and
                // another with 5, the result is 5.
                quantities[capability] = Math.Max(
                    quantities.GetValueOrDefault(capability), fact.Quantity!.Value);
            }
            // A partially refunded fact still grants, and its disposition makes the snapshot's
            // PartialRefundReview true. This entry is written before prerequisites are enforced,
            // so it can read granted for a capability the final set withholds.
            evaluation.Add(new(
                fact,
                fact.RefundDisposition == "partial_review" ? "granted_partial_refund_review" : "granted",
                mapping.Capabilities));
        }
        bool withholding;
        // Repeats until a full pass removes nothing, so a removal that leaves another capability
        // without its prerequisite is caught as well.
        do
        {
            withholding = false;
            foreach (var requirement in CapabilityPrerequisites)
            {
                // Example: a set holding post:agentic but not post:pro loses post:agentic and its
                // quantity; a set with neither, or with both, is left alone.
                if (!capabilities.Contains(requirement.Capability) || capabilities.Contains(requirement.Prerequisite))
                    continue;
                capabilities.Remove(requirement.Capability);
                quantities.Remove(requirement.Capability);
                withholding = true;
            }
        }
        while (withholding);
        // Capabilities and quantities are the prerequisite-filtered results, and BetaCapabilities
        // keeps its empty default.
        return new EntitlementSnapshot(
            ContractVersion, ContractDigest, CatalogVersion, CatalogDigest, expectedEnvironment,
            capabilities, quantities, evaluation.Any(item => item.Disposition == "granted_partial_refund_review"), evaluation);
    }

    private static string? StatusDisposition(SubscriptionEntitlementFact fact, DateTimeOffset now)
    {
        // A revocation timestamp, a full refund, or an open or lost dispute overrides status, so
        // even an active subscription comes out revoked.
        if (fact.EntitlementRevokedAt is not null || fact.RefundDisposition == "full" || fact.DisputeDisposition is "open" or "lost")
            return "revoked";
        // Null means usable. Status strings compare exactly, so any other status, including a
        // differently cased one, is inactive_status; a trial or grace end equal to now already
        // counts as expired because the comparison is strictly greater.
        return fact.Status switch
        {
            "active" => null,
            "trialing" => fact.TrialEnd is { } trialEnd && trialEnd > now ? null : "expired_trial",
            "past_due" => fact.GracePeriodEnd is { } grace && grace > now ? null : "expired_grace",
            _ => "inactive_status",
        };
    }

    private static (EntitlementMapping? Mapping, string? Rejection) ResolveMapping(
        SubscriptionEntitlementFact fact, string expectedEnvironment)
    {
        var catalogValues = new[] { fact.CatalogVersion, fact.CatalogDigest, fact.StripeEnvironment };
        var missing = catalogValues.Count(string.IsNullOrWhiteSpace);
        // All three blank marks a legacy fact, which is resolved against GrandfatheredMappings.
        if (missing == catalogValues.Length)
            return (GrandfatheredMappings.FirstOrDefault(mapping =>
                mapping.Product == fact.Product && mapping.Tier == fact.Tier), "unknown_offer");
        // Some fields present but not all is rejected rather than guessed at.
        if (missing != 0)
            return (null, "mixed_catalog_metadata");
        // Environment is compared before the catalog, so a fact from another environment reports
        // wrong_environment even if its catalog also differs.
        if (fact.StripeEnvironment != expectedEnvironment)
            return (null, "wrong_environment");
        // Version and digest must both equal this contract's constants exactly, and any mismatch
        // is catalog_drift.
        if (fact.CatalogVersion != CatalogVersion || fact.CatalogDigest != CatalogDigest)
            return (null, "catalog_drift");
        // Reached only when all metadata matches; the unknown_offer string applies only if no
        // canonical entry matches.
        return (CanonicalMappings.FirstOrDefault(mapping =>
            mapping.Product == fact.Product && mapping.Tier == fact.Tier), "unknown_offer");
    }
}
