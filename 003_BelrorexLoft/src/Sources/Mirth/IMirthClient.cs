/*
 * Contract for a client of a Mirth server. It covers server info, channels (all or by id), channel
 * groups, per-channel stats, sending a raw message to a channel, and an async stream of events.
 * The request calls return Result wrappers; the event stream yields events directly.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Sources.Mirth;

public interface IMirthClient
{
    Task<Result<MirthServerInfo>> GetServerInfoAsync(CancellationToken cancellationToken = default);
    Task<Result<IReadOnlyList<MirthChannel>>> GetChannelsAsync(CancellationToken cancellationToken = default);
    Task<Result<MirthChannel>> GetChannelByIdAsync(string channelId, CancellationToken cancellationToken = default);
    Task<Result<IReadOnlyList<MirthChannelGroup>>> GetChannelGroupsAsync(CancellationToken cancellationToken = default);
    Task<Result<MirthChannelStats>> GetChannelStatsAsync(string channelId, CancellationToken cancellationToken = default);
    Task<Result<MirthSendResult>> SendMessageAsync(string channelId, string rawMessage, MirthSendOptions? options = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The channel filter, start time and poll interval are all optional.
    /// </summary>
    IAsyncEnumerable<MirthEvent> StreamEventsAsync(string? channelId = null, DateTimeOffset? since = null, TimeSpan? pollInterval = null, CancellationToken cancellationToken = default);
}
