namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// One tenant/group grouping of interface-system identifiers from the audit query log.
/// </summary>
public sealed record InterfaceGroupView(
    string Group,
    IReadOnlyList<string> InterfaceIds);

/// <summary>
/// The interface-group report shape: a join over <c>audit.analytics_query_log</c> that
/// groups distinct interface-system identifiers by their prefix
/// (<c>{Prefix}-{TenantId}-{System}</c>). Carries whether the audit feeds resolve to a
/// single tenant — the partner/bridge distinction is caller-local and out of scope here, so
/// no single-tenant shape is asserted as one.
/// </summary>
public sealed record InterfaceGroupReport(
    IReadOnlyList<InterfaceGroupView> Groups,
    bool IsSingleTenant);
