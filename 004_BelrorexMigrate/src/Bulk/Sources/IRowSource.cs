using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>Streams the rows of one source view, one row at a time.</summary>
public interface IRowSource
{
    /// <summary>
    /// Streams the rows of <paramref name="viewName"/>; with a <paramref name="delta"/> window only
    /// rows at or after its watermark are returned.
    /// </summary>
    IAsyncEnumerable<ResourceRow> ReadAsync(string viewName, DeltaWindow? delta, CancellationToken cancellationToken);
}
