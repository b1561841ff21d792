namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>Selects rows whose watermark column is newer than a point in time.</summary>
public sealed record DeltaWindow(System.DateTimeOffset Since, string WatermarkColumn);
