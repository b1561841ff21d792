using Microsoft.AspNetCore.SignalR;

namespace Belrorex.Bridge.Hubs;

/// <summary>
/// A Loft hub whose pushes go to the "all" group: every connection joins it.
/// </summary>
public abstract class AllGroupHub : Hub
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
