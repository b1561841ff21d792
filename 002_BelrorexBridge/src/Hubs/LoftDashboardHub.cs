namespace Belrorex.Bridge.Hubs;

/// <summary>
/// Live Loft dashboard updates, pushed to the "all" group. Needs the loft:monitor capability (EntitlementHubFilter).
/// </summary>
public sealed class LoftDashboardHub : AllGroupHub;
