namespace Belrorex.Core.Domain.Comparison.Entities;

/// <summary>The field-level differences between two messages.</summary>
public sealed record MessageDiff
{
    public required MessageSource LeftSource { get; init; }

    public required MessageSource RightSource { get; init; }

    public IReadOnlyList<FieldDifference> Differences { get; init; } = [];

    public bool AreIdentical => Differences.Count == 0;

    public int AddedCount => Differences.Count(d => d.ChangeType == DifferenceType.Added);

    public int RemovedCount => Differences.Count(d => d.ChangeType == DifferenceType.Removed);

    public int ChangedCount => Differences.Count(d => d.ChangeType == DifferenceType.Changed);
}

/// <summary>
/// One difference: a field (<c>PID.5</c>, or <c>OBX[2].5</c> for a later occurrence) or a whole
/// segment present on one side only.
/// </summary>
public sealed record FieldDifference
{
    public required string Location { get; init; }

    /// <summary>The segment the difference is in.</summary>
    public required string Segment { get; init; }

    /// <summary>The field's position, or null when a whole segment differs.</summary>
    public int? Field { get; init; }

    /// <summary>The field's name from the HL7 definitions, when known.</summary>
    public string? FieldName { get; init; }

    public required DifferenceType ChangeType { get; init; }

    public string? LeftValue { get; init; }

    public string? RightValue { get; init; }
}

/// <summary>How a field or segment differs between the left and the right message.</summary>
public enum DifferenceType
{
    /// <summary>Present on the right only.</summary>
    Added,

    /// <summary>Present on the left only.</summary>
    Removed,

    /// <summary>Present on both sides with different values.</summary>
    Changed
}
