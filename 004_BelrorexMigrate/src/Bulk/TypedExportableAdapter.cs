/*
 * Wraps a transformer of one concrete resource type behind IExportableTransformer. The family set
 * holds exactly one name: the FHIR type name that ModelInfo gives for the type parameter, or the
 * CLR type name when ModelInfo returns null. Transform rewraps the inner result, so a failure
 * keeps its error and a success returns the same resource object typed as Resource.
 */
using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Bulk;

/// <summary>Widens a typed transformer for untyped invocation while preserving its concrete runtime type.</summary>
public sealed class TypedExportableAdapter<TFhirResource> : IExportableTransformer
    where TFhirResource : Resource
{
    private readonly IResourceTransformer<TFhirResource> _inner;
    private readonly string _resourceFamilyName;

    public TypedExportableAdapter(string adapterKey, IResourceTransformer<TFhirResource> inner)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterKey);
        ArgumentNullException.ThrowIfNull(inner);
        AdapterKey = adapterKey;
        _inner = inner;
        _resourceFamilyName = ModelInfo.GetFhirTypeNameForType(typeof(TFhirResource)) ?? typeof(TFhirResource).Name;
        // Names are compared ordinally, so a lookup must match this name's casing exactly.
        RequestedResourceFamilies = new HashSet<string>(new[] { _resourceFamilyName }, StringComparer.Ordinal);
    }

    public string AdapterKey { get; }
    public string SourceView => _inner.SourceView;
    public SourceWatermark Watermark => _inner.Watermark;
    public IReadOnlySet<string> RequestedResourceFamilies { get; }

    public Result<Resource> Transform(ResourceRow row)
    {
        var result = _inner.Transform(row);
        return result.IsFailure ? Result<Resource>.Failure(result.Error) : Result<Resource>.Success(result.Value);
    }
}
