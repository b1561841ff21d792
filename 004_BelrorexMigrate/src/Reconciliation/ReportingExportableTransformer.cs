using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Reconciliation;

/// <summary>
/// Decorator that reports every transformation to an <see cref="IReconciliationReporter"/>, counted
/// the way the bulk exporter counts: one row read per transformer call, under the emitted resource's
/// type, or under the transformer's alphabetically first family when the row failed or yielded no
/// resource.
/// </summary>
public sealed class ReportingExportableTransformer : IExportableTransformer
{
    private const string UnknownRowKey = "<unknown>";

    private readonly IExportableTransformer _inner;
    private readonly IReconciliationReporter _reporter;

    public ReportingExportableTransformer(IExportableTransformer inner, IReconciliationReporter reporter)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(reporter);
        _inner = inner;
        _reporter = reporter;
    }

    public string AdapterKey => _inner.AdapterKey;

    public string SourceView => _inner.SourceView;

    public SourceWatermark Watermark => _inner.Watermark;

    public IReadOnlySet<string> RequestedResourceFamilies => _inner.RequestedResourceFamilies;

    public Result<Resource> Transform(ResourceRow row)
    {
        var transformed = _inner.Transform(row);

        if (transformed.IsFailure)
        {
            var family = FirstFamily();
            _reporter.RecordRowRead(family);
            // The record identifier a transformer gives its validation error names the failed row.
            var rowKey = string.IsNullOrWhiteSpace(transformed.Error.Details) ? UnknownRowKey : transformed.Error.Details;
            _reporter.RecordFailure(family, rowKey, transformed.Error, SourceView);
            return transformed;
        }

        var resource = transformed.Value;
        if (resource is null)
        {
            _reporter.RecordRowRead(FirstFamily());
            return transformed;
        }

        _reporter.RecordRowRead(resource.TypeName);
        _reporter.RecordResourceEmitted(resource.TypeName, resource.Id ?? string.Empty, resource.Id ?? UnknownRowKey);
        return transformed;
    }

    private string FirstFamily() =>
        _inner.RequestedResourceFamilies.OrderBy(static family => family, StringComparer.Ordinal).First();
}
