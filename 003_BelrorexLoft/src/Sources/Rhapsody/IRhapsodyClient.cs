/*
 * Contract for a client of a Rhapsody server. It covers server info, routes (all or by id),
 * per-route stats, sending a raw message to a route, and an async stream of events. The request
 * calls return Result wrappers, and the stream yields events directly.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Sources.Rhapsody;

public interface IRhapsodyClient
{
    Task<Result<RhapsodyServerInfo>> GetServerInfoAsync(CancellationToken cancellationToken = default);
    Task<Result<IReadOnlyList<RhapsodyRoute>>> GetRoutesAsync(CancellationToken cancellationToken = default);
    Task<Result<RhapsodyRoute>> GetRouteByIdAsync(string routeId, CancellationToken cancellationToken = default);
    Task<Result<RhapsodyRouteStats>> GetRouteStatsAsync(string routeId, CancellationToken cancellationToken = default);
    Task<Result<RhapsodySendResult>> SendMessageAsync(string routeId, string rawMessage, RhapsodySendOptions? options = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The route filter, start time and poll interval are all optional.
    /// </summary>
    IAsyncEnumerable<RhapsodyEvent> StreamEventsAsync(string? routeId = null, DateTimeOffset? since = null, TimeSpan? pollInterval = null, CancellationToken cancellationToken = default);
}
