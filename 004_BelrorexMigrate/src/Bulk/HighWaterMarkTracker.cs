/*
 * Keeps running watermark statistics for each source view: rows seen, the latest readable instant,
 * the earliest instant among failed rows, and counts of failed and unreadable rows. Observe
 * updates these under one lock. Snapshot turns them into a version-1 checkpoint covering the
 * planned views. Restore reloads such a checkpoint after checking it against the run's cursor and
 * committed row counts, and Summarize reduces the statistics to a resume point per view. Restore
 * must run before the first Observe, because it refuses to load into a non-empty map.
 */
using System.Globalization;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Bulk;

/// <summary>Thread-safe readable-instant observations for exactly the planned source views.</summary>
public sealed class HighWaterMarkTracker
{
    /// <summary>
    /// Entries are created lazily on a view's first Observe or all at once by Restore, and are
    /// keyed ordinally, so view names that differ only in case count as separate views.
    /// </summary>
    private readonly Dictionary<string, ViewMarks> _byView = new(StringComparer.Ordinal);
    /// <summary>
    /// This single lock guards the map and every ViewMarks mutation, and ViewMarks has no locking
    /// of its own.
    /// </summary>
    private readonly object _gate = new();

    public void Observe(string viewName, DeltaWindow window, ResourceRow row, bool failed)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(viewName);
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(row);
        lock (_gate)
        {
            // A view's first row fixes its watermark column, and any later window naming another
            // column for that view throws.
            if (!_byView.TryGetValue(viewName, out var marks))
            {
                marks = new ViewMarks(window.WatermarkColumn);
                _byView[viewName] = marks;
            }
            else if (marks.Column != window.WatermarkColumn)
            {
                throw new InvalidDataException("A source view changed its watermark column within the run.");
            }
            // Rows counts every observed row, unreadable ones included, before the early return,
            // which is why Restore requires Unreadable to be no greater than Rows.
            marks.Rows++;
            if (!TryReadInstant(row, window.WatermarkColumn, out var instant))
            {
                marks.Unreadable++;
                return;
            }
            // Rejecting instants earlier than Since keeps High and EarliestFailure at or after the
            // cursor, and Restore checks the same bound.
            if (instant < window.Since)
                throw new InvalidDataException("Source returned a row before the requested delta cursor.");
            // High is the maximum over all readable rows, failed or not.
            if (marks.High is null || instant > marks.High.Value) marks.High = instant;
            // A failed row whose watermark could not be read has already returned above, so it
            // counts only as Unreadable and never moves EarliestFailure.
            if (failed)
            {
                marks.ReadableFailures++;
                if (marks.EarliestFailure is null || instant < marks.EarliestFailure.Value) marks.EarliestFailure = instant;
            }
        }
    }

    /// <summary>
    /// The result has exactly the planned view names. A planned view that was never observed gets
    /// zero counts and null instants, and observations for views outside the plan are dropped.
    /// </summary>
    public DeltaCursorCheckpoint Snapshot(DateTimeOffset since, IReadOnlyDictionary<string, DeltaWindow> plannedViews)
    {
        lock (_gate)
        {
            return new DeltaCursorCheckpoint(1,
                since,
                plannedViews.ToDictionary(static pair => pair.Key, pair =>
                {
                    var marks = _byView.GetValueOrDefault(pair.Key) ?? new ViewMarks(pair.Value.WatermarkColumn);
                    return new ViewCursorCheckpoint(marks.Column, marks.Rows, marks.High,
                        marks.EarliestFailure, marks.ReadableFailures, marks.Unreadable);
                }, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// The whole checkpoint is validated and copied into a local map before the lock is taken, so a
    /// rejected checkpoint leaves the tracker untouched.
    /// </summary>
    public void Restore(DeltaCursorCheckpoint saved, DateTimeOffset since,
        IReadOnlyDictionary<string, DeltaWindow> plannedViews, IReadOnlyDictionary<string, long> committedRows)
    {
        // The view set must equal the planned set exactly: one extra or one missing view rejects
        // the checkpoint.
        if (saved.Version != 1 || saved.Since != since ||
            saved.PerView is null || !saved.PerView.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(plannedViews.Keys))
            throw new InvalidDataException("Delta cursor checkpoint identity or view scope differs from this run.");
        var restored = new Dictionary<string, ViewMarks>(StringComparer.Ordinal);
        foreach (var (view, window) in plannedViews)
        {
            var savedView = saved.PerView[view];
            // Example of a valid entry: with Rows 10, Unreadable 2 and ReadableFailed 3, High must
            // be set because 10 > 2, ReadableFailed may be at most 8, and EarliestFailure must be
            // set and lie between since and High. A view missing from committedRows counts as 0
            // committed rows.
            if (savedView is null || savedView.WatermarkColumn != window.WatermarkColumn ||
                savedView.RowsObserved < 0 ||
                savedView.RowsObserved != committedRows.GetValueOrDefault(view) ||
                savedView.UnreadableWatermarkValues < 0 || savedView.UnreadableWatermarkValues > savedView.RowsObserved ||
                savedView.ReadableFailedRows < 0 || savedView.ReadableFailedRows > savedView.RowsObserved - savedView.UnreadableWatermarkValues ||
                savedView.HighWaterMark.HasValue != (savedView.RowsObserved > savedView.UnreadableWatermarkValues) ||
                savedView.EarliestFailure.HasValue != (savedView.ReadableFailedRows > 0L) ||
                savedView.HighWaterMark is { } retainedHigh && retainedHigh < since ||
                savedView.EarliestFailure is { } retainedFailure &&
                    (retainedFailure < since || (savedView.HighWaterMark is { } retainedMax && retainedFailure > retainedMax)))
                throw new InvalidDataException("Delta cursor checkpoint disagrees with committed rows or watermark bounds.");
            restored.Add(view, new ViewMarks(savedView.WatermarkColumn)
            {
                Rows = savedView.RowsObserved,
                High = savedView.HighWaterMark,
                EarliestFailure = savedView.EarliestFailure,
                ReadableFailures = savedView.ReadableFailedRows,
                Unreadable = savedView.UnreadableWatermarkValues
            });
        }
        lock (_gate)
        {
            // Any row observed before Restore makes the saved state and the live counts impossible
            // to reconcile, so this throws instead of merging.
            if (_byView.Count != 0)
                throw new InvalidOperationException("Cursor state must be restored before processing rows.");
            foreach (var (view, marks) in restored) _byView.Add(view, marks);
        }
    }

    /// <summary>
    /// The resume point is the earliest failure or, with no failures, High. It becomes null once
    /// any unreadable watermark was seen. Example: with High 12:00, EarliestFailure 09:00 and
    /// Unreadable 0 it is 09:00; with no failures it is 12:00; with Unreadable 1 it is null.
    /// </summary>
    public IReadOnlyDictionary<string, ViewDeltaSummary> Summarize(IReadOnlyDictionary<string, DeltaWindow> plannedViews)
    {
        ArgumentNullException.ThrowIfNull(plannedViews);
        lock (_gate)
        {
            var summaries = new Dictionary<string, ViewDeltaSummary>(StringComparer.Ordinal);
            foreach (var (view, window) in plannedViews)
            {
                var marks = _byView.GetValueOrDefault(view) ?? new ViewMarks(window.WatermarkColumn);
                summaries[view] = new ViewDeltaSummary(marks.Column, marks.High,
                    marks.Unreadable > 0 ? null : marks.EarliestFailure ?? marks.High, marks.Unreadable);
            }
            return summaries;
        }
    }

    /// <summary>
    /// Returns false when the column is absent or holds any other type. DateTimeOffset values are
    /// converted to UTC.
    /// </summary>
    internal static bool TryReadInstant(ResourceRow row, string column, out DateTimeOffset value)
    {
        value = default;
        if (!row.HasColumn(column)) return false;
        switch (row.Get<object>(column))
        {
            case DateTimeOffset instant:
                value = instant.ToUniversalTime();
                return true;
            // A DateTime with Unspecified kind is read as UTC, while Local and Utc values keep
            // their kind and are then converted to UTC.
            case DateTime dateTime:
                value = new DateTimeOffset(dateTime.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(dateTime, DateTimeKind.Utc) : dateTime).ToUniversalTime();
                return true;
            // Strings are parsed with the invariant culture. A string without an offset is taken
            // as UTC, and one that fails to parse falls to default and returns false.
            case string text when DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value):
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Mutable per-view counters. They must only be read or written while holding _gate.
    /// </summary>
    private sealed class ViewMarks(string column)
    {
        public string Column { get; } = column;
        public DateTimeOffset? High { get; set; }
        public DateTimeOffset? EarliestFailure { get; set; }
        public long Unreadable { get; set; }
        public long Rows { get; set; }
        public long ReadableFailures { get; set; }
    }
}
