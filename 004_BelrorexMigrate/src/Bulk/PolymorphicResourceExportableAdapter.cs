/*
 * Makes a transformer that already returns the base Resource type usable through
 * IExportableTransformer. Source view, watermark and Transform pass straight to the inner
 * transformer. Only the adapter key and the set of resource family names come from the caller, and
 * that set is stored as given, without being compared against what Transform actually returns.
 */
using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Bulk;

/// <summary>Exposes a polymorphic transformer under the resource families declared by the caller.</summary>
public sealed class PolymorphicResourceExportableAdapter : IExportableTransformer
{
    private readonly IResourceTransformer<Resource> _inner;

    public PolymorphicResourceExportableAdapter(string adapterKey, IResourceTransformer<Resource> inner,
        IReadOnlySet<string> requestedResourceFamilies)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterKey);
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(requestedResourceFamilies);
        AdapterKey = adapterKey;
        _inner = inner;
        RequestedResourceFamilies = requestedResourceFamilies;
    }

    public string AdapterKey { get; }
    public string SourceView => _inner.SourceView;
    public SourceWatermark Watermark => _inner.Watermark;
    public IReadOnlySet<string> RequestedResourceFamilies { get; }
    public Result<Resource> Transform(ResourceRow row) => _inner.Transform(row);
}
