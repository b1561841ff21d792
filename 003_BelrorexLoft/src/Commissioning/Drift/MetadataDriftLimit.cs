namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// One fleet-source outage that kept a comparison from producing a verdict
/// at all. A limit must never be read as "no drift" — a device whose
/// registry was unreachable is one the sweep could not speak for, and a
/// re-sweep clears it on its own.
/// </summary>
public sealed record MetadataDriftLimit(
    string Code,
    string Detail,
    string Family = null);
