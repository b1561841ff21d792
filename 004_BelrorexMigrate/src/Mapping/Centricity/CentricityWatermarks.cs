using Belrorex.Migrate.Bulk.Sources;

namespace Belrorex.Migrate.Mapping.Centricity;

/// <summary>
/// Source-local watermark registry for the Centricity views.
///
/// Centricity's date columns (<c>BIRTHDATE</c>, <c>SERVICEDATE</c>) are clinical
/// dates, not change stamps, so there is no column this adapter can watermark.
/// Treating a clinical date as an audit trail would let a catch-up load silently
/// drop retroactive edits, so the watermark here is
/// <see cref="SourceWatermark.Unsupported"/>.
/// </summary>
public sealed class CentricityWatermarks
{
    /// <remarks>
    /// Centricity's <c>FHIR_*</c> views have no change-stamp column (their date
    /// columns are clinical dates).
    /// </remarks>
    public SourceWatermark None { get; } = SourceWatermark.Unsupported(
        "Centricity's FHIR_* views expose no column that advances when a record changes " +
        "(their date columns are clinical dates, not change stamps), so a catch-up load cannot " +
        "be bounded without silently dropping retroactive edits.");
}
