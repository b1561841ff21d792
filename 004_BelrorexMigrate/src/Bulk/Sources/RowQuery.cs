namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>
/// Builds the FHIR-side-free SELECT a row source runs: the full (or, for a delta, the
/// watermark-bounded) rowset of the source database's conformant view. The query shape is owned
/// here, not taken from callers.
/// </summary>
public sealed class RowQuery
{
    /// <summary>The fixed name of the delta window parameter.</summary>
    public const string SinceParameterName = "@since";

    /// <summary>
    /// Composes the SELECT for one view, optionally bounded by a delta window.
    /// </summary>
    /// <param name="viewName">The conformant view to read. Validated as a safe SQL identifier.</param>
    /// <param name="delta">
    /// <c>null</c> for a full re-read; otherwise bound to the watermark column at
    /// <paramref name="delta"/>'s lower edge and ordered by that column.
    /// </param>
    /// <exception cref="ArgumentException"><paramref name="viewName"/> is not a safe identifier.</exception>
    public string Compose(string viewName, DeltaWindow? delta)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(viewName);

        // Only the validated identifier reaches the SQL text; the raw argument is never
        // interpolated.
        string view = new SqlIdentifier(viewName).Value;

        if (delta is null)
        {
            // A full re-read carries no ORDER BY, so row order is whatever the database returns.
            return $"SELECT * FROM {view}";
        }

        // The watermark column passes the same identifier check as the view, as both are spliced
        // into the text.
        string column = new SqlIdentifier(delta.WatermarkColumn).Value;

        // ">=" is deliberate: a row whose watermark lands exactly on a window boundary is re-delivered
        // rather than dropped.
        return $"SELECT * FROM {view} WHERE {column} >= {SinceParameterName} ORDER BY {column}";
    }
}
