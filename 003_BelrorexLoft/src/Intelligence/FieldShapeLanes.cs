namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Maps a raw signature path to its distribution-tracker lane.
///
/// Presence (<see cref="FieldShapeLanes.Pattern"/>) and value type (<see cref="FieldShapeLanes.Value"/>) cover field content.
/// Container presence (<see cref="FieldShapeLanes.Container"/>) and resource order (<see cref="FieldShapeLanes.Order"/>)
/// live in the reserved <c>$</c> tier of the path namespace. Known enum coding systems are analytics
/// (<see cref="FieldShapeLanes.CodeSystem"/>). Only an uncataloged coding-system path falls back to
/// <see cref="FieldShapeLanes.LegacyCodeSystem"/>.
/// </summary>
public sealed class FieldShapeLanes
{
    /// <summary>Path prefix for container-presence entries.</summary>
    public const char Container = 'C';

    /// <summary>Lane for resource-ordering fingerprint deviations.</summary>
    public const char Order = 'O';

    /// <summary>Legacy/unknown lane only. Known clinical code systems use <see cref="CodeSystem"/> instead.</summary>
    public const char LegacyCodeSystem = 'S';
    /// <summary>
    /// Every path ContainerPath builds, and OrderPath itself, begins with '$', so IsReserved is
    /// true for both container-presence and order entries.
    /// </summary>
    public const char Pattern = 'P';
    public const char Value = 'V';

    /// <summary>Known standards enum code systems: derived analytics, excluded from alert precision/recall.</summary>
    public const char CodeSystem = 'D';

    /// <summary>The marker each container entry prepends to its tensor field segment, isolating it from presence/value observations.</summary>
    public const string ContainerPathPrefix = "$container:";

    /// <summary>The order lane path. Fixed because there is exactly one node-order (resourceOrder) tensor.</summary>
    public const string OrderPath = "$order";
    // ------------------------------------------------------------------
    // Path composition. Lives next to the constants so the producer (which names an entry) and the
    // consumer (which recovers the human-readable name for an alert) share one definition of the
    // mapping — neither hard-codes the tensor name.
    // ------------------------------------------------------------------

    /// <summary>The tensor field path for a container-presence entry.</summary>
    public string ContainerPath(string container) => ContainerPathPrefix + container;

    /// <summary>
    /// This is the inverse of ContainerPath: "$container:Bed" yields "Bed". A path without the
    /// prefix, including "$order", comes back unchanged. Ordinal matching keeps the check
    /// independent of culture, and a null path throws.
    /// </summary>
    public string ContainerFromPath(string path)
        => path.StartsWith(ContainerPathPrefix, System.StringComparison.Ordinal)
            ? path[ContainerPathPrefix.Length..]
            : path;

    /// <summary>True when <paramref name="path"/> is one of the reserved <c>$</c> metadata entries.</summary>
    public bool IsReserved(string path)
        => path.StartsWith('$');
}
