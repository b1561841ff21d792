namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>How an agent run ended.</summary>
public enum AgentRunStatus
{
    /// <summary>The model gave a final answer.</summary>
    Completed,

    /// <summary>The model proposed a plan (plan-only run).</summary>
    Planned,

    /// <summary>The step limit was reached before a final answer.</summary>
    MaxStepsReached,

    Cancelled,

    Failed
}
