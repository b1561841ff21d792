namespace Belrorex.Loft.EngineFloor;

/// <summary>Free vs. total space on one <see cref="FloorPathRole"/>.
/// <see cref="FreeBytes"/>/<see cref="TotalBytes"/> are separately <see cref="Observed{T}"/>: a role that
/// resolved to a concrete path can still fail its own capacity read.</summary>
/// <remarks><c>PathLabel</c> (a host path, not a secret) shows where the data actually lives.</remarks>
public sealed record PathCapacity(
    FloorPathRole Role,
    string PathLabel,
    Observed<long> FreeBytes,
    Observed<long> TotalBytes)
{
    /// <summary>Free space as a fraction of total; unobserved when either is unobserved or the total
    /// is not positive, never fabricated from a default total.</summary>
    public Observed<double> FreeFraction =>
        FreeBytes.HasValue && TotalBytes.HasValue && TotalBytes.Value > 0
            ? Observed<double>.Of((double)FreeBytes.Value / TotalBytes.Value)
            : Observed<double>.Unobserved(
                FreeBytes.Reason ?? TotalBytes.Reason ?? UnobservedReason.CollectionFailed);
}
