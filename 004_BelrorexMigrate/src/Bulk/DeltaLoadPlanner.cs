using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;

namespace Belrorex.Migrate.Bulk;

/// <summary>
/// Plans a delta (<c>--since</c>) load across a set of transformers. Two hard rules apply:
/// <list type="number">
/// <item><description>A delta load requires a declared watermark column on every selected
/// transformer. A transformer with no watermark is surfaced, not silently exported in
/// full — the only honest alternative at that point is a full load.</description></item>
/// <item><description>Two or more transformers can share one source view. Those must
/// declare a consistent watermark column, or the delta is ambiguous.
/// A conflicting-watermark set is an <c>Error.Validation</c> at planning time.</description></item>
/// </list>
/// </summary>
public sealed class DeltaLoadPlanner
{
    /// <summary>
    /// Plans the delta window per source view. Returns a map from source view name (for
    /// example <c>vwAddress</c>) to the window the caller should apply to that view's
    /// export. An empty map means no delta was requested (<paramref name="since"/> is null)
    /// — callers treat every view as a full load in that case.
    /// </summary>
    /// <param name="since">The delta boundary, or <see langword="null"/> for a full load.</param>
    /// <param name="transformers">The transformers selected for this run.</param>
    public Result<IReadOnlyDictionary<string, DeltaWindow>> Plan(
        DateTimeOffset? since,
        IReadOnlyList<IExportableTransformer> transformers)
    {
        ArgumentNullException.ThrowIfNull(transformers);

        IReadOnlyDictionary<string, DeltaWindow> empty =
            new Dictionary<string, DeltaWindow>(StringComparer.Ordinal);

        // A null since returns an empty map without inspecting transformers, so a full load never
        // fails on missing or conflicting watermarks.
        if (since is null)
        {
            return Result<IReadOnlyDictionary<string, DeltaWindow>>.Success(empty);
        }

        Dictionary<string, DeltaWindow> windows = new(StringComparer.Ordinal);
        List<string> unsupported = new();
        List<string> conflicting = new();

        foreach (IGrouping<string, IExportableTransformer> group in transformers
                     .GroupBy(t => t.SourceView, StringComparer.Ordinal))
        {
            // A transformer with a null watermark is treated as Undeclared, so it lands in the
            // unsupported list rather than being exported in full.
            SourceWatermark[] watermarks = group
                .Select(t => t.Watermark ?? SourceWatermark.Undeclared)
                .ToArray();

            // One unsupported watermark disqualifies the whole view, even if other transformers on
            // it declare a column; the first one found supplies the reason.
            SourceWatermark? notSupported = watermarks.FirstOrDefault(w => !w.IsSupported);
            if (notSupported is not null)
            {
                unsupported.Add($"{group.Key} — {notSupported.UnsupportedReason}");
                continue;
            }

            // Reaching here means every watermark is supported, and the code relies on that to
            // read ColumnName with the null-forgiving operator.
            string[] distinctColumns = watermarks
                .Select(w => w.ColumnName!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            // Column names compare ordinally, so "ModifiedAt" and "modifiedat" count as a
            // conflict.
            if (distinctColumns.Length > 1)
            {
                conflicting.Add(
                    $"{group.Key} — conflicting watermark columns: " +
                    string.Join(", ", distinctColumns.OrderBy(c => c, StringComparer.Ordinal)));
                continue;
            }

            // GroupBy never yields an empty group, so exactly one column remains here.
            windows[group.Key] = new DeltaWindow(since.Value, distinctColumns[0]);
        }

        // Conflicts are reported before unsupported views, and each failure drops every window, so
        // no partial plan is ever returned.
        if (conflicting.Count > 0)
        {
            return Result<IReadOnlyDictionary<string, DeltaWindow>>.Failure(
                Error.Validation(
                    "Delta load (--since) cannot run: source views have conflicting " +
                    "watermark declarations. " + string.Join("; ", conflicting),
                    recordIdentifier: "Since"));
        }

        if (unsupported.Count > 0)
        {
            return Result<IReadOnlyDictionary<string, DeltaWindow>>.Failure(
                Error.Validation(
                    "Delta load (--since) is not available for every view in this run: " +
                    string.Join("; ", unsupported) +
                    ". Re-run without --since for a full export, or narrow --resources " +
                    "to views that declare a watermark.",
                    recordIdentifier: "Since"));
        }

        return Result<IReadOnlyDictionary<string, DeltaWindow>>.Success(windows);
    }
}
