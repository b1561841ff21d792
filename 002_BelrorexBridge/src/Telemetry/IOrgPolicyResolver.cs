namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Resolves the organisation policy an administrator has set for this install.
/// </summary>
public interface IOrgPolicyResolver
{
    /// <summary>The policy in force.</summary>
    ResolvedOrgPolicy Resolve();
}

/// <summary>A resolved organisation policy.</summary>
/// <param name="Policy">The policy's settings.</param>
public sealed record ResolvedOrgPolicy(OrgPolicy Policy);

/// <summary>Organisation policy settings.</summary>
public sealed record OrgPolicy
{
    /// <summary>The most telemetry the organisation allows ("none" forbids all); null for no limit.</summary>
    public string? TelemetryMaxConsent { get; init; }
}
