using Microsoft.AspNetCore.SignalR;

namespace Belrorex.Bridge.Hubs;

/// <summary>
/// Live Loft monitoring: AlertReceived and MetricUpdate are pushed to the "all" group (see LoftMonitoringService). Needs the loft:monitor capability (EntitlementHubFilter).
/// Every connection joins the "all" group.
/// </summary>
public sealed class LoftHub : Hub
{
    /// <summary>The group every connection joins.</summary>
    public const string AllGroup = "all";

    /// <inheritdoc />
    public override async Task OnConnectedAsync()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, AllGroup);
        await base.OnConnectedAsync();
    }
}
