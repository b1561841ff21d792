namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>The pack version committed to a project.</summary>
public sealed record ConformPackSelection
{
    /// <summary>The suite id.</summary>
    public required string SuiteId { get; init; }

    /// <summary>The committed version.</summary>
    public required string Version { get; init; }

    /// <summary>The reference runs cite: <c>suite@version</c>.</summary>
    public required string ReadinessPackRef { get; init; }

    /// <summary>The IG the pack runs against.</summary>
    public required string Ig { get; init; }

    /// <summary>Profiles the pack requires endpoints to declare.</summary>
    public IReadOnlyList<string> RequiredProfiles { get; init; } = [];

    /// <summary>When the version was selected.</summary>
    public required DateTimeOffset SelectedAtUtc { get; init; }
}
