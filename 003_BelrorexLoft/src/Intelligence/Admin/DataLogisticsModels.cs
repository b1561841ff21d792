namespace Belrorex.Loft.Intelligence.Admin;

/// <summary>
/// Vendor breakdown record for aggregate report queries.
/// Aggregate-only — never individual records.
/// </summary>
public record VendorBreakdown
{
    /// <summary>
    /// Defaults to empty rather than null when unset.
    /// </summary>
    public string Vendor { get; init; } = string.Empty;
    public int InstallationCount { get; init; }
}

/// <summary>
/// Consent update request.
/// </summary>
public record ConsentUpdate
{
    /// <summary>
    /// Nullable, so an omitted value stays distinct from an explicit false.
    /// </summary>
    public bool? Enabled { get; init; }
    public ConsentCategories? Categories { get; init; }
}

/// <summary>
/// Which consent categories to enable.
/// </summary>
public record ConsentCategories
{
    /// <summary>
    /// Each category flag keeps null and false as separate states.
    /// </summary>
    public bool? InterfaceMetadata { get; init; }
    public bool? MessageTemplates { get; init; }
    public bool? ValidationPatterns { get; init; }
    public bool? DeviationFingerprints { get; init; }
}
