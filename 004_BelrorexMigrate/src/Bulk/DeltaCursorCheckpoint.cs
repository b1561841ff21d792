namespace Belrorex.Migrate.Bulk;

/// <summary>
/// Saved high-water-mark state of an incremental export, so a resumed run continues the same
/// cursor.
/// </summary>
/// <param name="Version">Format version; only version 1 is written and restored.</param>
/// <param name="Since">The delta boundary of the run.</param>
/// <param name="PerView">Cursor state per planned source view.</param>
public sealed record DeltaCursorCheckpoint(
    int Version,
    DateTimeOffset Since,
    IReadOnlyDictionary<string, ViewCursorCheckpoint> PerView);
