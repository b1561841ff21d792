namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// One hop observed while following an org origin URL, with redirects
/// disabled at the client so the chain is reported rather than followed
/// silently to whatever the origin now resolves to.
/// </summary>
public sealed record RedirectHop
{
    public required string FromUrl { get; init; }

    public required string ToUrl { get; init; }

    /// <summary>The HTTP redirect status code at this hop — 301, 302, 307, or 308.</summary>
    public required int StatusCode { get; init; }
}

/// <summary>
/// The observed redirect chain from an org's commissioned origin URL to
/// whatever it actually resolves to now — compared against the org's
/// recorded loyalty set to catch an origin that has silently moved outside
/// its expected redirect boundary.
/// </summary>
public sealed record RedirectBehaviorObservation
{
    /// <summary>
    /// The commissioned origin URL the chain started from, before any hop.
    /// </summary>
    public required string RequestedUrl { get; init; }

    /// <summary>The URL the chain settled on — equal to <see cref="RequestedUrl"/> when no redirect occurred.</summary>
    public required string FinalUrl { get; init; }

    /// <summary>
    /// Empty by default, which matches a chain with no redirect, where FinalUrl equals
    /// RequestedUrl.
    /// </summary>
    public IReadOnlyList<RedirectHop> Hops { get; init; } = Array.Empty<RedirectHop>();
}
