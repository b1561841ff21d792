/*
 * Fans each published message out to every subscriber registered at publish time, giving each
 * subscriber its own bounded channel sized and configured from the options. SubscribeAsync
 * registers its channel once enumeration starts and, in its finally block, unregisters and
 * completes it; PublishAsync writes to a snapshot of the registered channels. Counters use
 * Interlocked, so they can be read without the lock.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Ingestion;

public sealed class ChannelMessageBus : IMessageBus
{
    private readonly IngestionOptions _options;
    private readonly ILogger<ChannelMessageBus> _logger;
    private readonly object _subscriberLock = new();
    private readonly List<Channel<IngestedMessage>> _subscriberChannels = [];
    private long _publishCount;
    private long _consumeCount;

    public long PublishCount => Interlocked.Read(ref _publishCount);
    public long ConsumeCount => Interlocked.Read(ref _consumeCount);
    public int SubscriberCount { get { lock (_subscriberLock) return _subscriberChannels.Count; } }

    public ChannelMessageBus(IngestionOptions options, ILogger<ChannelMessageBus> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task PublishAsync(IngestedMessage message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);

        List<Channel<IngestedMessage>> channels;
        // Copying under the lock lets subscribers join or leave while the writes below are
        // awaited, without changing the list being iterated.
        lock (_subscriberLock) { channels = new List<Channel<IngestedMessage>>(_subscriberChannels); }

        foreach (var channel in channels)
        {
            try
            {
                // Writes go one at a time, so when the backpressure mode waits on a full channel,
                // one full subscriber delays the later subscribers and the return of this call.
                await channel.Writer.WriteAsync(message, ct).ConfigureAwait(false);
            }
            catch (ChannelClosedException)
            {
                // Channel was completed by subscriber disposal — skip
            }
        }

        // Counted once per message, whatever the subscriber count, including zero.
        Interlocked.Increment(ref _publishCount);
    }

    public async IAsyncEnumerable<IngestedMessage> SubscribeAsync(
        string topic,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var channel = Channel.CreateBounded<IngestedMessage>(new BoundedChannelOptions(_options.BusCapacity)
        {
            FullMode = _options.BackpressureMode,
            SingleWriter = false,
            SingleReader = true
        });

        // An async iterator body runs on the first MoveNextAsync, so messages published before
        // enumeration begins never reach this subscriber.
        lock (_subscriberLock) { _subscriberChannels.Add(channel); }

        try
        {
            await foreach (var message in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Counted per subscriber, so one message read by two subscribers adds two.
                Interlocked.Increment(ref _consumeCount);
                yield return message;
            }
        }
        finally
        {
            lock (_subscriberLock) { _subscriberChannels.Remove(channel); }
            channel.Writer.TryComplete();
        }
    }
}
