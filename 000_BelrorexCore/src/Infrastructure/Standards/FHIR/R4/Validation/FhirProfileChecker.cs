using Belrorex.Core.Domain.Conformance;
using Hl7.Fhir.Model;

namespace Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;

/// <summary>Checks a resource against the rules of one IG profile.</summary>
public static class FhirProfileChecker
{
    /// <summary>
    /// The findings for <paramref name="resource"/> under <paramref name="profile"/>: a wrong
    /// resource type or an absent required element is an error, an absent must-support element a
    /// warning, a <c>meta.profile</c> that does not claim the profile is information.
    /// </summary>
    public static IReadOnlyList<ConformanceFinding> Check(Resource resource, FhirIgProfile profile)
    {
        var findings = new List<ConformanceFinding>();
        var resourceType = resource.TypeName;

        if (!string.Equals(resourceType, profile.ResourceType, StringComparison.Ordinal))
        {
            findings.Add(new ConformanceFinding(
                ConformanceFindingSeverity.Error,
                "RESOURCE_TYPE_MISMATCH",
                $"The profile constrains {profile.ResourceType}, but the resource is a {resourceType}."));
            return findings;
        }

        foreach (var path in profile.RequiredElements)
        {
            if (!IsPresent(resource, path))
            {
                findings.Add(new ConformanceFinding(
                    ConformanceFindingSeverity.Error,
                    "REQUIRED_ELEMENT_MISSING",
                    $"{resourceType}.{path} is required by the profile and is absent.",
                    $"{resourceType}.{path}"));
            }
        }

        foreach (var path in profile.MustSupportElements)
        {
            if (!IsPresent(resource, path))
            {
                findings.Add(new ConformanceFinding(
                    ConformanceFindingSeverity.Warning,
                    "MUST_SUPPORT_ELEMENT_ABSENT",
                    $"{resourceType}.{path} is must-support and is absent.",
                    $"{resourceType}.{path}"));
            }
        }

        if (!ClaimsProfile(resource, profile.Url))
        {
            findings.Add(new ConformanceFinding(
                ConformanceFindingSeverity.Information,
                "PROFILE_NOT_CLAIMED",
                $"meta.profile does not claim {profile.Url}."));
        }

        return findings;
    }

    /// <summary>True when <c>meta.profile</c> names the profile (with or without a version).</summary>
    public static bool ClaimsProfile(Resource resource, string profileUrl) =>
        resource.Meta?.Profile?.Any(p => p is not null
            && string.Equals(FhirIgProfile.Canonical(p), FhirIgProfile.Canonical(profileUrl), StringComparison.Ordinal)) == true;

    /// <summary>
    /// True when the dotted element path (relative to the resource, <c>[x]</c> for a choice) has a
    /// value on any branch.
    /// </summary>
    public static bool IsPresent(Base resource, string path)
    {
        IEnumerable<Base> current = [resource];
        foreach (var segment in path.Split('.'))
        {
            var name = segment.EndsWith("[x]", StringComparison.Ordinal) ? segment[..^3] : segment;
            current = current.SelectMany(node => Children(node, name)).ToArray();
        }

        return current.Any();
    }

    private static IEnumerable<Base> Children(Base node, string name)
    {
        if (!node.TryGetValue(name, out var value))
        {
            return [];
        }

        return value switch
        {
            IReadOnlyList<Base> list => list,
            Base single => [single],
            _ => [],
        };
    }
}
