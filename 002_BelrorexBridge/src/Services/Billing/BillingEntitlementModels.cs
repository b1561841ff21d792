/*
 * Immutable records for billing entitlements: mappings from a key to product, tier and
 * capabilities, product and capability requirements, subscription facts, and facts paired with an
 * evaluated disposition.
 */
namespace Belrorex.Bridge.Services.Billing;

/// <summary>
/// Quantity bounds default to 1 and int.MaxValue, so a mapping built without them has no upper
/// limit.
/// </summary>
public sealed record EntitlementMapping(
	string Key,
	string Product,
	string Tier,
	IReadOnlyList<string> Capabilities,
	int MinimumQuantity = 1,
	int MaximumQuantity = int.MaxValue
);

public sealed record ProductRequirement(string Product, string Capability);

public sealed record CapabilityPrerequisite(string Capability, string Prerequisite);

public sealed record SubscriptionEntitlementFact(
	string Product,
	string Tier,
	string Status,
	int? Quantity,
	DateTimeOffset? TrialEnd,
	DateTimeOffset? GracePeriodEnd,
	string? CatalogVersion,
	string? CatalogDigest,
	string? StripeEnvironment,
	string? RefundDisposition,
	string? DisputeDisposition,
	DateTimeOffset? EntitlementRevokedAt
);

/// <summary>
/// Keeps the source fact alongside its disposition and capability list.
/// </summary>
public sealed record EvaluatedEntitlementFact(
	SubscriptionEntitlementFact Fact,
	string Disposition,
	IReadOnlyList<string> Capabilities
);
