namespace Belrorex.Bridge.Contracts;

/// <summary>
/// The MCP tools advertised to the caller, and the tier they were resolved for.
/// </summary>
public sealed record McpToolAdvertisementResponse
{
    /// <summary>The names of the tools the caller may use.</summary>
    public required List<string> Tools { get; init; }

    /// <summary>The caller's tier ("free" when none is known).</summary>
    public required string Tier { get; init; }
}
