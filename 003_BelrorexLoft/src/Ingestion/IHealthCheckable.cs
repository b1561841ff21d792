/*
 * Exposes one cancellable asynchronous health check that returns a boolean result.
 */
namespace Belrorex.Loft.Ingestion;

public interface IHealthCheckable
{
    Task<bool> CheckHealthAsync(CancellationToken ct);
}
