namespace Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;

/// <summary>An installed IG: the profiles a probe checks resources against.</summary>
public sealed record FhirIgDefinition
{
    /// <summary>The IG key, e.g. <c>us-core</c>.</summary>
    public required string Key { get; init; }

    /// <summary>The display name.</summary>
    public required string Name { get; init; }

    /// <summary>The IG version.</summary>
    public required string Version { get; init; }

    /// <summary>The profiles.</summary>
    public IReadOnlyList<FhirIgProfile> Profiles { get; init; } = [];

    /// <summary>The profile with this canonical URL (a <c>|version</c> suffix is ignored), or null.</summary>
    public FhirIgProfile? FindProfile(string profileUrl)
    {
        var canonical = FhirIgProfile.Canonical(profileUrl);
        return Profiles.FirstOrDefault(p => string.Equals(p.Url, canonical, StringComparison.Ordinal));
    }
}

/// <summary>One profile of an IG, reduced to the rules a probe checks.</summary>
public sealed record FhirIgProfile
{
    /// <summary>The canonical URL.</summary>
    public required string Url { get; init; }

    /// <summary>The resource type it constrains.</summary>
    public required string ResourceType { get; init; }

    /// <summary>True when the IG requires servers to support the profile.</summary>
    public bool Required { get; init; }

    /// <summary>Element paths (relative to the resource) that must be present.</summary>
    public IReadOnlyList<string> RequiredElements { get; init; } = [];

    /// <summary>Element paths marked must-support: absent ones are warnings.</summary>
    public IReadOnlyList<string> MustSupportElements { get; init; } = [];

    /// <summary>A canonical URL without its <c>|version</c> suffix.</summary>
    public static string Canonical(string profileUrl)
    {
        var trimmed = profileUrl.Trim();
        var bar = trimmed.IndexOf('|');
        return bar < 0 ? trimmed : trimmed[..bar];
    }
}
