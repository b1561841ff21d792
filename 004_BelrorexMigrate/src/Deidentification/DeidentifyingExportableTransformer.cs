using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Deidentification;

/// <summary>
/// Decorator around an <see cref="IExportableTransformer"/> that runs each
/// produced resource through de-identification before returning it. Per-view
/// adapters stay free of the de-identification concern; the wrapping
/// happens once at the engine seam.
/// </summary>
public sealed class DeidentifyingExportableTransformer : IExportableTransformer
{
    private readonly IExportableTransformer _inner;
    private readonly IExportDeidentifier _deidentifier;

    public DeidentifyingExportableTransformer(
        IExportableTransformer inner,
        IExportDeidentifier deidentifier)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(deidentifier);
        _inner = inner;
        _deidentifier = deidentifier;
    }

    public string AdapterKey => _inner.AdapterKey;

    public string SourceView => _inner.SourceView;

    public SourceWatermark Watermark => _inner.Watermark;

    public IReadOnlySet<string> RequestedResourceFamilies =>
        _inner.RequestedResourceFamilies;

    public Result<Resource> Transform(ResourceRow row)
    {
        var transformed = _inner.Transform(row);
        // Failures and null results pass through untouched, so only successfully built resources
        // reach the de-identifier.
        if (transformed.IsFailure || transformed.Value is null)
        {
            return transformed;
        }

        // Exceptions from the de-identifier propagate to the caller rather than becoming a failed
        // Result for this row.
        var deidentified = _deidentifier.Apply(transformed.Value);
        return Result<Resource>.Success(deidentified);
    }
}
