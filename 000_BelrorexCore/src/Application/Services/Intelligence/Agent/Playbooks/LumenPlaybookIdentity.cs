using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

/// <summary>Wire tokens of playbook values.</summary>
public static class LumenPlaybookIdentity
{
    /// <summary>The effect as its wire token (<c>local-write</c>, <c>external-write</c>, else the lowercased name).</summary>
    public static string EffectToken(LumenCapabilityEffect effect) => effect switch
    {
        LumenCapabilityEffect.LocalWrite => "local-write",
        LumenCapabilityEffect.ExternalWrite => "external-write",
        _ => effect.ToString().ToLowerInvariant(),
    };
}
