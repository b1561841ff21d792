using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Agent.Runs;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Runs the tool calls an agent proposes for one product, over that product's own services.</summary>
public interface IAgentToolExecutor
{
    /// <summary>The product whose tools this executor runs.</summary>
    AgentProduct Product { get; }

    /// <summary>Runs one tool call and returns the text handed back to the model.</summary>
    Task<Result<string>> ExecuteAsync(ToolTurn call, CancellationToken cancellationToken = default);

    /// <summary>Verifies the artifact an executed call produced; null when the tool produces none.</summary>
    Task<AgentToolVerificationReceipt?> VerifyArtifactAsync(
        ToolTurn executedCall,
        string? validationMode = null,
        CancellationToken cancellationToken = default);
}
