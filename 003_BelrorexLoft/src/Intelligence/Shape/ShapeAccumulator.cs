namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Gathers one walk's paths, containers and values, enforcing the resource
/// caps of notes/shape_extraction.md §3.2.
/// </summary>
/// <remarks>
/// The Asymmetry Rule lives here in the sharpest form: the moment any cap is
/// hit the accumulator goes incomplete and <see cref="Build"/> returns
/// <see cref="MessageShape.Unavailable"/>. A half-walked shape must never be
/// persisted — a shape that is silently missing a branch could match a later
/// sample away from its trained shape.
/// </remarks>
internal sealed class ShapeAccumulator
{
    /// <summary>Upper bound on leaves one message may persist; spec §3.2.</summary>
    public const int MaxLeaves = 2048;

    /// <summary>Upper bound on containers one message may persist.</summary>
    public const int MaxContainers = 256;

    /// <summary>Upper bound on a single leaf path's length.</summary>
    public const int MaxPathLength = 160;

    /// <summary>
    /// Longest raw value this accumulator will buffer for normalization.
    /// Defends the accumulator independently of each caller — HL7 escape
    /// expansion can multiply component length, and batch delimiters
    /// (<c>ISA</c>/<c>IEA</c>) can enclose unbounded content between two
    /// stops. Real leaf values are far shorter than this cap.
    /// </summary>
    public const int MaxValueLength = 4096;

    private ShapeCoverage _coverage = ShapeCoverage.Complete;
    private readonly ShapeValueNormalizer _normalizer;
    private readonly List<ShapeLeaf> _leaves = new();
    private readonly List<string> _containers = new();
    private readonly HashSet<string> _seenContainers = new(StringComparer.Ordinal);

    /// <summary>Starts an empty, complete accumulation.</summary>
    public ShapeAccumulator(ShapeValueNormalizer? normalizer = null)
    {
        _normalizer = normalizer ?? new ShapeValueNormalizer();
    }

    /// <summary>Whether every cap held so far. Cheap; callers poll this to
    /// stop walking the moment one is hit.</summary>
    public bool IsComplete => _coverage == ShapeCoverage.Complete;

    /// <summary>Marks the accumulation incomplete with the given cause.
    /// The first cause to land is the one reported — later caps are
    /// consequences, not causes.</summary>
    /// <param name="reason">The cap that was hit, or why the input could
    /// not be walked at all.</param>
    public void Invalidate(ShapeCoverage reason)
    {
        // Only the first invalidation is kept; later calls while already incomplete leave the
        // original reason in place.
        if (IsComplete) _coverage = reason;
    }

    /// <summary>Records one container path, deduplicated, in first-seen order.</summary>
    /// <param name="container">The container's canonical path.</param>
    /// <remarks>An empty path (the XML comparator's implicit root-container
    /// tier, notes/shape_extraction.md §4.5) is a no-op — it means "no
    /// container", and its empty key would otherwise defeat the
    /// <c>""</c>-rejecting constructor.</remarks>
    public void AddContainer(string container)
    {
        // After invalidation every add is ignored, so nothing lands in a shape that Build will
        // discard anyway.
        if (!IsComplete || string.IsNullOrEmpty(container)) return;
        // The length cap is checked before the duplicate test, so an overlong path invalidates
        // even if it repeats.
        if (container.Length > MaxPathLength) { Invalidate(ShapeCoverage.PathLimit); return; }
        // A repeated container returns before the count check, so repeats never use up the
        // MaxContainers budget.
        if (_seenContainers.Contains(container)) return;
        // The cap counts distinct containers: the 257th new path invalidates, while the first 256
        // are kept.
        if (_containers.Count >= MaxContainers) { Invalidate(ShapeCoverage.ContainerLimit); return; }
        // Adding to the set and the list together keeps _containers free of duplicates and in
        // first-seen order.
        if (_seenContainers.Add(container)) _containers.Add(container);
    }

    /// <summary>Records one leaf, normalizing its value. Empty values are
    /// dropped — a missing sub-component is a path that does not exist, not
    /// an empty leaf (spec §4.4).</summary>
    /// <param name="path">The leaf's canonical path.</param>
    /// <param name="value">Its raw value; run through the normalizer and
    /// discarded.</param>
    /// <param name="declaredSystem">The observer-declared coding system, if
    /// the standard spoke one; kept for the differ (spec §8.2) and never
    /// copied into any table.</param>
    public void AddLeaf(string path, string value, string? declaredSystem)
    {
        // An empty value adds no leaf and never invalidates; whitespace-only values are not empty
        // and still get through.
        if (!IsComplete || value.Length == 0) return;
        // The declared system is capped at the same length as the value, so an oversized qualifier
        // also marks the shape ValueLimit.
        if (value.Length > MaxValueLength || declaredSystem?.Length > MaxValueLength)
        {
            Invalidate(ShapeCoverage.ValueLimit);
            return;
        }

        // Goes through AddObservation so raw leaves and prebuilt observations obey the same path
        // and leaf-count caps.
        AddObservation(new ShapeLeaf
        {
            Path = path,
            NormalizedPattern = _normalizer.Normalize(value),
            // Exact for this capture only; persisted for the comparator
            // (spec §8.2), never copied into any table (spec §13.1).
            ExactValue = value,
            DeclaredCodeSystem = string.IsNullOrWhiteSpace(declaredSystem)
                ? null
                : declaredSystem,
        });
    }

    /// <summary>
    /// Records one finished leaf observation straight from a vocabulary
    /// standard's extractor — HL7v2 builds its observations via
    /// <see cref="ShapeValueNormalizer.Normalize"/> in the first place
    /// (notes/shape_extraction.md §11.2).
    /// </summary>
    /// <param name="leaf">A fully-formed leaf: pattern and class already
    /// assigned. Path limits are still enforced here.</param>
    public void AddObservation(ShapeLeaf leaf)
    {
        if (!IsComplete) return;
        // A null or empty path counts as a path-limit breach, not a skipped leaf, so the whole
        // shape becomes unavailable.
        if (string.IsNullOrEmpty(leaf.Path) || leaf.Path.Length > MaxPathLength)
        {
            Invalidate(ShapeCoverage.PathLimit);
            return;
        }
        // The cap applies to the count before adding: leaf 2048 is kept, and the 2049th
        // invalidates.
        if (_leaves.Count >= MaxLeaves) { Invalidate(ShapeCoverage.LeafLimit); return; }
        // Leaves are not deduplicated; a path seen twice stays as two leaves, in walk order.
        _leaves.Add(leaf);
    }

    /// <summary>The finished shape, or <see cref="MessageShape.Unavailable"/>
    /// carrying the incomplete accumulation's reason.</summary>
    public MessageShape Build() => IsComplete
        ? new MessageShape { Leaves = _leaves.ToArray(), Containers = _containers.ToArray() }
        : MessageShape.Unavailable(_coverage);
}
