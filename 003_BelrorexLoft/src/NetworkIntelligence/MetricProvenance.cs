namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// Provenance for a rendered dashboard metric — the registry row that names it, the
/// exact store / table / window / denominator it reads, and an honest caveat list. This is
/// the registry cross-link the every-metric-links-to-the-register rule wires through: a
/// T3 JSON string naming the register id, where the number came from, and what limits it,
/// so the T4 surface can render the "metric provenance" hover card from the same shape.
/// </summary>
public sealed record MetricProvenance(
    string RegisterRow,
    string MetricName,
    string Store,
    string Table,
    string Window,
    string Denominator,
    IReadOnlyList<string> Caveats)
{
    /// <summary>
    /// Builds a provenance record from a register row, optionally overriding the window
    /// (the default window when an explicit window applies, e.g. the query-backed network
    /// dashboard widgets that all read <c>audit.analytics_query_log</c>).
    /// </summary>
    public static MetricProvenance From(MetricRegisterRow row, string? window = null)
    {
        // Only a null window falls back to the row's own Window; an empty string still overrides
        // it. Every other field comes straight from the row, so the hover card names the same
        // store, table, denominator and caveats as the register.
        return new MetricProvenance(
            RegisterRow: row.Id,
            MetricName: row.Label,
            Store: row.Store,
            Table: row.Binding,
            Window: window ?? row.Window,
            Denominator: row.Denominator,
            Caveats: row.Caveats);
    }
}
