using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Decides, before any token leaves the process, whether content may reach a provider.</summary>
public interface IJudgeAccessPolicy
{
    /// <summary>Success when the request may proceed; otherwise a failure naming the rule that refused it.</summary>
    Result Evaluate(JudgeAccessContext context);
}
