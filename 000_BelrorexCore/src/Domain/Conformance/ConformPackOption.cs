namespace Belrorex.Core.Domain.Conformance;

/// <summary>One version of a conformance pack (scenario suite) the build ships.</summary>
public sealed record ConformPackOption
{
    /// <summary>The suite id, e.g. <c>us-core-patient-access</c>.</summary>
    public required string SuiteId { get; init; }

    /// <summary>The suite's display name.</summary>
    public required string Name { get; init; }

    /// <summary>The suite version.</summary>
    public required string Version { get; init; }

    /// <summary>The key of the IG the pack runs against.</summary>
    public required string Ig { get; init; }

    /// <summary>When this version takes effect.</summary>
    public required DateTimeOffset EffectiveFrom { get; init; }

    /// <summary>When this version stops being accepted; null while current.</summary>
    public DateTimeOffset? EffectiveUntil { get; init; }

    /// <summary>Profiles an endpoint must declare to pass under this pack, beyond the IG's own.</summary>
    public IReadOnlyList<string> RequiredProfiles { get; init; } = [];
}
