namespace Belrorex.Core.Application.Services.Intelligence.Agent.Runs;

/// <summary>Receipt of the verification of one executed tool call.</summary>
public sealed record AgentToolVerificationReceipt
{
    public LumenRunVerificationStatus Status { get; init; }

    /// <summary>The tool that was verified.</summary>
    public string Operation { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;
}
