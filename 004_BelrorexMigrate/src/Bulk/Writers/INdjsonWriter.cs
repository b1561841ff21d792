using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Bulk.Writers;

/// <summary>Writes FHIR resources as NDJSON, one resource per line.</summary>
public interface INdjsonWriter : IAsyncDisposable
{
    /// <summary>Adds one resource as its own line.</summary>
    System.Threading.Tasks.Task AppendAsync(Resource resource, CancellationToken cancellationToken);

    /// <summary>Writes any buffered lines and flushes the underlying stream.</summary>
    System.Threading.Tasks.Task FlushAsync(CancellationToken cancellationToken);
}
