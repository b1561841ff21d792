namespace Belrorex.Loft.Deployment;

using Belrorex.Loft.Collection;

/// <summary>
/// Vocabulary for the two observability states (observability-profile-switch.md).
///
/// Both are valid and intentional — the UI may present them as Internal and Forwarded.
/// Records which profile is steered to, when it changed, and optionally why.
/// </summary>
public sealed record ObservabilityProfileState(
    ObservabilityProfile Profile,
    DateTimeOffset ChangedAt,
    string? Reason = null)
{
    /// <summary>Equivalent to a settings table that simply does not exist.</summary>
    public const ObservabilityProfile Default = ObservabilityProfile.Rendered;

    /// <summary>
    /// Every value other than Forwarded, including a value outside the declared enum members, is
    /// written as "rendered". The wire form therefore has only two spellings.
    /// </summary>
    public static string ToWire(ObservabilityProfile profile)
        => profile == ObservabilityProfile.Forwarded ? "forwarded" : "rendered";

    /// <summary>
    /// Input is trimmed and lowercased before matching, and the short forms are accepted, so "
    /// Forward " parses. Null, blank or unrecognised text returns null rather than Default, which
    /// leaves the fallback to the caller.
    /// </summary>
    public static ObservabilityProfile? FromWire(string? wire)
        => wire?.Trim().ToLowerInvariant() switch
        {
            "rendered" or "render" => ObservabilityProfile.Rendered,
            "forwarded" or "forward" => ObservabilityProfile.Forwarded,
            _ => null,
        };
}

/// <summary>
/// One line of an observability profile's ordered agenda
/// (observability-profile-switch.md).
/// </summary>
public sealed record ObservabilityPane(
    string Id,
    string Title,
    PaneClass Class,
    ObservationOrigin Origin,
    bool ContainsPhi);
