namespace Belrorex.Loft.Collection;

/// <summary>
/// What producer truth reported about an observation's origin, before canonical
/// identity overrides it.
/// </summary>
/// <remarks>
/// Everything here is optional and everything here is the producer's claim.
/// </remarks>
public sealed record ObservationSubject(
    ObservationOrigin Origin,
    string? InterfaceId = null,
    string? Host = null,
    string? Service = null,
    string? ServiceVersion = null,
    string? Environment = null);
