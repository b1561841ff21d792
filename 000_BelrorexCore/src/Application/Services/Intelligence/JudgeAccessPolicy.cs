using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>
/// The egress rules of AI calls. A provider on this machine is always allowed. Otherwise, in order:
/// content that must stay on the device is refused; in on-device mode live content may not leave;
/// the provider may not be farther than the egress ceiling; live content reaches a public provider
/// only under a business associate agreement. A provider without a declared locus is placed by its
/// endpoint (and counts as public when it has none).
/// </summary>
public sealed class JudgeAccessPolicy : IJudgeAccessPolicy
{
    /// <inheritdoc />
    public Result Evaluate(JudgeAccessContext context)
    {
        if (context.ProviderIsLocal)
            return Result.Success();

        var provider = context.ProviderId ?? "the AI provider";
        if (context.RequireOnDeviceForAnyContent)
            return Deny("SEMANTIC_JUDGE_NOT_ON_DEVICE",
                $"The AI deployment requires all content to stay on this device; {provider} is not local.");

        var locus = context.ProviderLocus ?? NetworkLocusResolver.Resolve(context.Endpoint);

        if (context.Mode == AIDeploymentMode.OnDevice && !context.ContentIsSynthetic && locus != NetworkLocus.Loopback)
            return Deny("SEMANTIC_JUDGE_NOT_ON_DEVICE",
                $"On-device mode keeps live content on this device; {provider} runs on the {Describe(locus)}.");

        if (locus > context.MaxEgressLocus)
            return Deny("AI_EGRESS_NOT_ALLOWED",
                $"{provider} runs on the {Describe(locus)}, beyond the allowed egress ({Describe(context.MaxEgressLocus)}); {context.ContentLength} characters were not sent.");

        if (locus == NetworkLocus.Public && !context.ContentIsSynthetic && !context.BaaOptIn)
            return Deny("AI_BAA_REQUIRED",
                $"Live content may reach the public provider {provider} only with a business associate agreement opt-in.");

        return Result.Success();
    }

    private static Result Deny(string code, string message) => Result.Failure(Error.Create(code, message));

    private static string Describe(NetworkLocus locus) => locus switch
    {
        NetworkLocus.Loopback => "local machine",
        NetworkLocus.Private => "private network",
        _ => "public internet",
    };
}
