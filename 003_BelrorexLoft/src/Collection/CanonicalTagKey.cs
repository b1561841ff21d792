namespace Belrorex.Loft.Collection;

/// <summary>
/// One declared correlation key in the series-cost manifest (§7.1), with its cardinality class,
/// ceiling and purpose.
/// </summary>
/// <param name="SeriesForming">True when the key joins the series identity; false for evidence columns
/// (e.g. thread_id) where the cardinality class still applies but the key never forms a series.</param>
public sealed record CanonicalTagKey(
    string Key,
    TagCardinalityClass Cardinality,
    int Ceiling,
    bool SeriesForming,
    string Purpose);
