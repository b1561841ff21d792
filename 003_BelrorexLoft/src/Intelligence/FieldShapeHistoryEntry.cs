namespace Belrorex.Loft.Intelligence;

/// <summary>
/// A single entry in the cross-run field-shape history that accumulates snapshot results over time.
///
/// <para>
/// Entries are keyed on (<see cref="MessageType"/>, <see cref="FieldPath"/>) — a field path
/// is a property of a message type, not of the system globally.
/// </para>
/// </summary>
public sealed record FieldShapeHistoryEntry
{
    /// <summary>
    /// Message type this field path belongs to. The same field name under two different message types
    /// occupies two distinct entries.
    /// </summary>
    public required string MessageType { get; init; }

    /// <summary>
    /// Path within the raw payload. See <see cref="FieldShapeEntry.FieldPath"/> for convention.
    /// </summary>
    public required string FieldPath { get; init; }

    /// <summary>
    /// Structural class. See <see cref="FieldShapeEntry.Kind"/> for conventions.
    /// </summary>
    public required char Kind { get; init; }

    /// <summary>
    /// Observed token form. See <see cref="FieldShapeEntry.Token"/> for conventions.
    /// </summary>
    public required string Token { get; init; }

    /// <summary>
    /// Occurrence count of this entry for this (<see cref="MessageType"/>, <see cref="FieldPath"/>) key.
    /// </summary>
    public required int OccurrenceCount { get; init; }

    /// <summary>
    /// Timestamp of the earliest observation of this (<see cref="MessageType"/>, <see cref="FieldPath"/>) key.
    /// </summary>
    public required DateTime FirstSeen { get; init; }

    /// <summary>
    /// Timestamp of the most recent observation of this (<see cref="MessageType"/>, <see cref="FieldPath"/>) key.
    /// </summary>
    public required DateTime LastSeen { get; init; }
}
