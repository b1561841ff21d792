namespace Belrorex.Loft.Identity;

/// <summary>
/// The answer of one identity lookup. <see cref="Detail"/> is a human-readable line for alerts;
/// <see cref="CircuitOpened"/> is true only on the lookup whose failure opened the endpoint's
/// circuit, so an outage is reported once.
/// </summary>
public sealed record IdentityResolution(
    IdentityResolutionOutcome Outcome,
    string Detail,
    bool CircuitOpened = false);
