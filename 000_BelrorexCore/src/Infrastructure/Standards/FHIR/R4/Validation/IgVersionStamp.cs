namespace Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;

/// <summary>Which IG, at which version, a result was checked against.</summary>
/// <param name="Key">The IG key.</param>
/// <param name="Name">The IG's display name.</param>
/// <param name="Version">The IG version.</param>
public sealed record IgVersionStamp(string Key, string Name, string Version)
{
    /// <summary>The stamp as shown, e.g. <c>US Core 6.1.0</c>.</summary>
    public string Label => $"{Name} {Version}";
}
