namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>Whether an executed tool call succeeded; a failed call's error went back to the model as its result.</summary>
public enum AgentToolExecutionStatus
{
    Succeeded,
    Failed
}
