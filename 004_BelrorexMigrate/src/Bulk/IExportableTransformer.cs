using Hl7.Fhir.Model;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Bulk;

/// <summary>Untyped export boundary; construction-time registration preserves the closed FHIR family.</summary>
public interface IExportableTransformer
{
    string AdapterKey { get; }
    string SourceView { get; }
    /// <summary>Exact SupportedResources names this adapter may contribute.</summary>
    IReadOnlySet<string> RequestedResourceFamilies { get; }
    /// <summary>
    /// Implementations that do not override this report an undeclared watermark.
    /// </summary>
    SourceWatermark Watermark => SourceWatermark.Undeclared;
    Result<Resource> Transform(ResourceRow row);
}
