using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Services.Mcp;

/// <summary>
/// Which MCP tools a caller is entitled to see.
/// </summary>
public interface IMcpToolAdvertiser
{
    /// <summary>The free tools plus those unlocked by the given capabilities.</summary>
    IReadOnlyList<string> GetEntitledTools(IReadOnlySet<string> capabilities);

    /// <summary>The tools of a subscription tier.</summary>
    IReadOnlyList<string> GetEntitledTools(SubscriptionTier tier);
}
