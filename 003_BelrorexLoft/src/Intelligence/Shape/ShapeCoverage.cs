namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// The reason a shape extraction stopped, or that none was needed.
/// Carried in <see cref="MessageShape.Coverage"/>.
/// </summary>
/// <remarks>
/// A truncated extraction is a first-class state, never an error: a shape that is
/// incomplete because a limit was hit still carries every fact extracted before the cap.
/// JSON encoding is lowercase via the canonical serializer
/// (<c>CoreJsonSerializerOptions</c>): e.g. <c>"complete"</c>, <c>"unreadable"</c>.
/// </remarks>
public enum ShapeCoverage
{
    /// <summary>The whole document was walked without hitting any limit.</summary>
    Complete,
    /// <summary>The content could not be parsed at all; the shape is empty.</summary>
    Unreadable,
    /// <summary>The input exceeded the size cap and was not walked.</summary>
    InputLimit,
    /// <summary>The document nested deeper than the cap; deeper elements were not walked.</summary>
    DepthLimit,
    /// <summary>The leaf-element cap was reached.</summary>
    LeafLimit,
    /// <summary>The container cap was reached.</summary>
    ContainerLimit,
    /// <summary>The path-length cap was reached (a path or literal key was too long to record).</summary>
    PathLimit,
    /// <summary>The observed-value cap was reached.</summary>
    ValueLimit
}
