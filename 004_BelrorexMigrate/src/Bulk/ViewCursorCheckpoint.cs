/*
 * Immutable, JSON-serializable checkpoint of a watermark-based cursor over a view.
 */
using System.Text.Json.Serialization;

namespace Belrorex.Migrate.Bulk;

/// <summary>
/// Every key must appear when deserializing, though the two timestamps may hold null.
/// </summary>
public sealed record ViewCursorCheckpoint(
    [property: JsonRequired] string WatermarkColumn,
    [property: JsonRequired] long RowsObserved,
    [property: JsonRequired] DateTimeOffset? HighWaterMark,
    [property: JsonRequired] DateTimeOffset? EarliestFailure,
    [property: JsonRequired] long ReadableFailedRows,
    [property: JsonRequired] long UnreadableWatermarkValues);
