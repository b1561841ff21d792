namespace Belrorex.Bridge.Hubs;

/// <summary>
/// Live Loft monitoring: AlertReceived and MetricUpdate are pushed to the "all" group (see LoftMonitoringService). Needs the loft:monitor capability (EntitlementHubFilter).
/// </summary>
public sealed class LoftHub : AllGroupHub;
