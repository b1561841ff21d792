namespace Belrorex.Migrate.Bulk;

/// <summary>What an incremental (<c>--since</c>) export covered, per source view.</summary>
/// <param name="Since">The delta boundary the export was asked for.</param>
/// <param name="PerView">The watermark summary of each planned source view.</param>
public sealed record DeltaExportSummary(
    DateTimeOffset Since,
    IReadOnlyDictionary<string, ViewDeltaSummary> PerView);
