namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// The observed shape of one message: every path that <em>occurred</em>, once,
/// as a <see cref="ShapeLeaf"/>, together with the structure that carried no data.
///
/// <para>This is an observation, not the truth. A profile says what the wire
/// <em>should</em> contain; the shape says what it <em>did</em>.</para>
/// </summary>
public sealed record MessageShape
{
    /// <summary>
    /// Largest inbound message the shape will parse, in characters.
    /// </summary>
    public const int MaxContentLength = 1024 * 1024;

    /// <summary>
    /// A shape with no leaves and no containers, carrying <paramref name="reason"/>
    /// as its coverage.
    /// </summary>
    public static MessageShape Unavailable(ShapeCoverage reason) => new()
    {
        Leaves = [],
        Containers = [],
        Coverage = reason,
    };

    /// <summary>
    /// The shape that carries no evidence. It carries a <see cref="ShapeCoverage"/>
    /// of <see cref="ShapeCoverage.Unreadable"/>, so "no evidence" and "evidence of
    /// nothing" are not the same value.
    /// </summary>
    public static MessageShape Empty { get; } = Unavailable(ShapeCoverage.Unreadable);

    /// <summary>
    /// How much of the message the shape covers. <see cref="ShapeCoverage.Complete"/> unless set.
    /// </summary>
    public ShapeCoverage Coverage { get; init; } = ShapeCoverage.Complete;

    /// <summary>True when <see cref="Coverage"/> is <see cref="ShapeCoverage.Complete"/>.</summary>
    public bool IsComplete => Coverage == ShapeCoverage.Complete;

    /// <summary>The paths that carried data.</summary>
    public required IReadOnlyList<ShapeLeaf> Leaves { get; init; }

    /// <summary>
    /// Structure that has no <see cref="ShapeLeaf"/> because it carries no data at
    /// all. Reported here rather than forced into a leaf.
    /// </summary>
    public required IReadOnlyList<string> Containers { get; init; }

    /// <summary>True when the shape has neither leaves nor containers.</summary>
    public bool IsEmpty => Leaves.Count == 0 && Containers.Count == 0;
}
