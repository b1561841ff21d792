namespace Belrorex.Loft.Intelligence;

/// <summary>
/// A single entry in the field-shape distribution that captures the structural pattern of one field
/// observed in raw messages: its path within the payload, its structural class, its observed token
/// form, and how many raw messages contained it.
/// </summary>
public sealed record FieldShapeEntry
{
    /// <summary>
    /// Path within the raw payload.
    /// Uniquely identifies a field position across the distribution. Two messages carrying a field at
    /// the same path contribute to the same entry.
    /// </summary>
    public required string FieldPath { get; init; }

    /// <summary>
    /// Structural class of this field, as a single class character.
    /// </summary>
    public required char Kind { get; init; }

    /// <summary>
    /// Observed token form for this field at this path.
    /// </summary>
    public required string Token { get; init; }

    /// <summary>
    /// Number of raw messages that contained this field at this path carrying this kind and token.
    /// </summary>
    public required int OccurrenceCount { get; init; }
}
