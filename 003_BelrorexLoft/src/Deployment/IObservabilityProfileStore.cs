namespace Belrorex.Loft.Deployment;

/// <summary>
/// Server/admin-controlled holder of the current <see cref="ObservabilityProfile"/>,
/// with an append-only switch history. A client file must never be the source of
/// truth for this; the holder itself is the single source of truth the meaning
/// policy reads.
/// </summary>
public interface IObservabilityProfileStore
{
    /// <summary>
    /// The holder is the only source of truth; a client file must never set the profile.
    /// </summary>
    ObservabilityProfileState Current();

    /// <summary>
    /// Each switch appends to the history; the reason is optional.
    /// </summary>
    ObservabilityProfileSwitch Switch(ObservabilityProfile profile, string? reason = null);

    /// <summary>
    /// Append-only, so earlier switches are never rewritten.
    /// </summary>
    IReadOnlyList<ObservabilityProfileSwitch> History();
}
