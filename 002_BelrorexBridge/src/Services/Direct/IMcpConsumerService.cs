using Belrorex.Bridge.Contracts;
using Belrorex.Core;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// The MCP consumer surface (<c>/v3/*</c>, ADR-055): marshals MCP tool arguments to the same Core
/// application services the <c>/api</c> routes use, and their results back to tool DTOs.
/// </summary>
public interface IMcpConsumerService
{
    /// <summary>The tools the caller's entitlement unlocks, and the caller's tier.</summary>
    McpToolAdvertisementResponse ListTools();

    /// <summary><c>generate_message</c>.</summary>
    Task<Result<McpGenerateMessageResult>> GenerateMessageAsync(McpGenerateMessageArgs args);

    /// <summary><c>validate_message</c>.</summary>
    Task<Result<McpValidateMessageResult>> ValidateMessageAsync(McpValidateMessageArgs args, CancellationToken ct = default);

    /// <summary><c>deidentify_message</c>.</summary>
    Task<Result<McpDeidentifyMessageResult>> DeidentifyMessageAsync(McpDeidentifyMessageArgs args, CancellationToken ct = default);
}
