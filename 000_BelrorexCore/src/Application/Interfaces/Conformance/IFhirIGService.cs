using Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;

namespace Belrorex.Core.Application.Interfaces.Conformance;

/// <summary>The FHIR implementation guides this build knows, and the profiles of those installed.</summary>
public interface IFhirIGService
{
    /// <summary>Every IG key this build knows, installed or not.</summary>
    IReadOnlyList<string> KnownIGKeys { get; }

    /// <summary>The IG a walk uses when the caller names none.</summary>
    string DefaultIGKey { get; }

    /// <summary>True when the IG's definition is installed (its profiles can be checked).</summary>
    bool IsIGInstalled(string key);

    /// <summary>The installed IG with this key, or null.</summary>
    FhirIgDefinition? GetIG(string key);

    /// <summary>The installed profile with this canonical URL (a <c>|version</c> suffix is ignored), or null.</summary>
    FhirIgProfile? FindProfile(string profileUrl);

    /// <summary>The version stamps of the installed IGs that hold any of these profiles.</summary>
    IReadOnlyList<IgVersionStamp> ResolveStampsForProfiles(IEnumerable<string?> profileUrls);
}
