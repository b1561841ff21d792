namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// A resolved analytics calendar window with bucketing — the shape the query-backed
/// network dashboard builders take. Resolved from a register row's <c>Window</c> string
/// (plus the server-local clock) so every builder reads the one register-named window
/// rather than re-deriving <c>DateTime.Now.AddDays(-14)</c> inline.
/// </summary>
public sealed record AnalyticsWindow(
    DateTime From,
    DateTime To,
    BucketGranularity Granularity);
