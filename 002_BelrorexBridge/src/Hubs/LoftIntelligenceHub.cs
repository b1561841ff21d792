using Microsoft.AspNetCore.SignalR;

namespace Belrorex.Bridge.Hubs;

/// <summary>
/// Live Loft intelligence events (deviations, healing proposals), pushed to the "all" group. Needs the loft:intelligence capability (EntitlementHubFilter).
/// Every connection joins the "all" group.
/// </summary>
public sealed class LoftIntelligenceHub : Hub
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
