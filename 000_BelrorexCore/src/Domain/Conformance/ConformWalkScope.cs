namespace Belrorex.Core.Domain.Conformance;

/// <summary>
/// Turns a caller's walk scope (resource selection, IG, sample size) into the walk's request
/// and options, the same way for every caller.
/// </summary>
public static class ConformWalkScope
{
    /// <summary>The largest sample a walk takes per capability entry.</summary>
    public const int MaxSampleSize = 50;

    /// <summary>
    /// Builds the probe request: blank or repeated resource types are dropped (an empty selection
    /// means every declared type) and a blank IG means the default IG.
    /// </summary>
    public static EndpointProbeRequest ToProbeRequest(
        string endpoint,
        string? bearerToken,
        IReadOnlyList<string>? onlyResources,
        string? ig)
    {
        var selected = onlyResources?
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return new EndpointProbeRequest(
            endpoint.Trim(),
            bearerToken,
            selected is { Length: > 0 } ? selected : null,
            string.IsNullOrWhiteSpace(ig) ? null : ig.Trim());
    }

    /// <summary>Builds the walk options, holding the sample size between 1 and <see cref="MaxSampleSize"/>.</summary>
    public static WalkOptions ToWalkOptions(int sampleSize) =>
        new(Math.Clamp(sampleSize, 1, MaxSampleSize));
}
