namespace Belrorex.Core.Application.Services.Intelligence.Artifacts;

/// <summary>Outcome of an agent tool that returns a typed result.</summary>
public enum LumenToolResultStatus
{
    Success,
    Completed,
    Unavailable,
    Failed
}
