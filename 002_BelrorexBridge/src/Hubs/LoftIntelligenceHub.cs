namespace Belrorex.Bridge.Hubs;

/// <summary>
/// Live Loft intelligence events (deviations, healing proposals), pushed to the "all" group. Needs the loft:intelligence capability (EntitlementHubFilter).
/// </summary>
public sealed class LoftIntelligenceHub : AllGroupHub;
