namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Per-path baseline populated count and current populated count used for populated-rate comparison.
///
/// <para>
/// The baseline denominator is raw-message occurrences; the current denominator is the corpus
/// population at the same field path. The two counts stay structurally separate on this type
/// rather than being collapsed into a single total.
/// </para>
/// </summary>
public sealed record FieldPopulationEvidence
{
    /// <summary>
    /// Path this evidence applies to. Same convention as <see cref="FieldShapeEntry.FieldPath"/>.
    /// </summary>
    public required string FieldPath { get; init; }

    /// <summary>
    /// Count of raw messages where this path was present and non-null (the population numerator).
    /// </summary>
    public required int BaselinePopulated { get; init; }

    /// <summary>
    /// Count of all raw messages processed (the population denominator).
    /// </summary>
    public required int BaselineTotal { get; init; }

    /// <summary>
    /// Count of messages in the corpus where this path was present and non-null.
    /// </summary>
    public required int CurrentPopulated { get; init; }

    /// <summary>
    /// Count of messages in the corpus. The denominator for current populated rate.
    /// </summary>
    public required int CurrentTotal { get; init; }

    /// <summary>
    /// Baseline populated rate. Returns 0 when <see cref="BaselineTotal"/> is 0.
    /// </summary>
    public double BaselineRate => BaselineTotal == 0 ? 0.0 : (double)BaselinePopulated / BaselineTotal;

    /// <summary>
    /// Current populated rate. Returns 0 when <see cref="CurrentTotal"/> is 0.
    /// </summary>
    public double CurrentRate => CurrentTotal == 0 ? 0.0 : (double)CurrentPopulated / CurrentTotal;
}
