/*
 * Contract that probes service health on a given port and returns a HealthSnapshot in a Result.
 */
using System.Text.Json;
using Belrorex.Core;

namespace Belrorex.Loft.Service;

public interface IServiceHealthProbe
{
    Task<Result<HealthSnapshot>> ProbeAsync(int port, CancellationToken cancellationToken);
}
