namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>
/// Declared watermark for incremental bulk migration.
/// </summary>
/// <remarks>
/// A source view usually exposes the change-tracking column through <c>SELECT *</c>, which lets
/// the bulk copier derive the <c>MAX</c> watermark from each copied batch. Some views hide or
/// rename that column and must declare it explicitly; other stores cannot expose a comparable
/// scalar at all. The unsupported state records that limitation without applying it silently as an
/// unfiltered run.
/// </remarks>
public sealed record SourceWatermark
{
    /// <summary>
    /// Only the factories call this, so exactly one value is non-null: a column name or a reason,
    /// never both or neither.
    /// </summary>
    private SourceWatermark(string? columnName, string? unsupportedReason)
    {
        ColumnName = columnName;
        UnsupportedReason = unsupportedReason;
    }

    /// <summary>Watermark is not declared for this adapter, so a filtered incremental run is unavailable.</summary>
    public static SourceWatermark Undeclared { get; } =
        Unsupported("this adapter has not declared a delta watermark column for the view.");

    /// <summary>Declared watermark column alias exposed by the source view.</summary>
    public static SourceWatermark Column(string columnName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(columnName);
        // SqlIdentifier throws unless the name is only ASCII letters, digits and underscores, so
        // ColumnName can go unquoted into a query.
        return new SourceWatermark(new SqlIdentifier(columnName).Value, unsupportedReason: null);
    }

    /// <summary>Adapter cannot declare an identity-free monotonic watermark for this source.</summary>
    public static SourceWatermark Unsupported(string reason)
    {
        // A blank reason is rejected so the unsupported state always carries a message to report.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new SourceWatermark(columnName: null, reason);
    }

    /// <summary>True only when <see cref="ColumnName"/> contains a declared watermark column alias.</summary>
    public bool IsSupported => ColumnName is not null;

    /// <summary>Declared source watermark column alias, or null when <see cref="IsSupported"/> is false.</summary>
    public string? ColumnName { get; }

    /// <summary>Reason a filtered incremental run cannot be honored, or null when <see cref="IsSupported"/> is true.</summary>
    public string? UnsupportedReason { get; }
}
