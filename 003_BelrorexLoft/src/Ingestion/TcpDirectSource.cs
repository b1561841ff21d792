/*
 * Accepts TCP connections on a configured port and turns each framed payload into an
 * IngestedMessage queued on a bounded channel that StreamMessagesAsync drains. The first call to
 * StreamMessagesAsync starts the listener and a background accept loop. That loop takes a
 * semaphore permit before each accept, then hands the permit and the client to a per-connection
 * task. The task optionally checks a pre-shared key, reads frames with a reader chosen by the
 * framing option, and writes messages to the channel. DisposeAsync cancels the loop, stops the
 * listener and completes the channel, which ends every enumeration.
 */
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Accepts inbound TCP connections, frames messages according to the
/// configured protocol, and emits each frame as an
/// <see cref="IngestedMessage"/>. One source instance handles every
/// connection that lands on its port; multiple connections are read
/// concurrently up to <see cref="TcpDirectSourceOptions.MaxConcurrentConnections"/>.
/// </summary>
public sealed class TcpDirectSource : IMessageSource, IAsyncDisposable
{
    private readonly TcpDirectSourceOptions _options;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger<TcpDirectSource> _logger;
    private readonly CancellationTokenSource _listenerCts = new();
    private readonly Channel<IngestedMessage> _channel;
    private readonly SemaphoreSlim _connectionSemaphore;
    private TcpListener? _listener;
    private Task? _acceptTask;
    private readonly byte[]? _preSharedKeyBytes;

    public string SourceType => "tcp_direct";

    public TcpDirectSource(
        TcpDirectSourceOptions options,
        ILogger<TcpDirectSource> logger,
        ILoggerFactory? loggerFactory = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loggerFactory = loggerFactory;
        // Initial and maximum counts are both MaxConcurrentConnections, so every permit starts
        // available and each one is returned exactly once by whichever path ends that connection
        // or accept attempt.
        _connectionSemaphore = new SemaphoreSlim(options.MaxConcurrentConnections, options.MaxConcurrentConnections);

        // Bounded so a slow consumer doesn't grow memory unbounded.
        // 10k absorbs bursts; FullMode.Wait backpressures the
        // reader at the framed-message level (the TCP socket blocks
        // until the consumer catches up).
        _channel = Channel.CreateBounded<IngestedMessage>(new BoundedChannelOptions(10_000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });

        // A null or empty key disables the handshake; otherwise the UTF-8 bytes fix how many bytes
        // each peer must send first, for example 16 for a 16-character ASCII key.
        if (!string.IsNullOrEmpty(options.PreSharedKey))
        {
            _preSharedKeyBytes = Encoding.UTF8.GetBytes(options.PreSharedKey);
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync(
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Listening begins on the first enumeration, not at construction. Later calls reuse the
        // running listener, and their tokens do not reach the accept loop.
        StartListening(ct);
        // Enumeration ends only when the writer is completed, by DisposeAsync or by a fatal
        // accept-loop error whose exception is then rethrown here.
        await foreach (var message in _channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            yield return message;
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Cancelling before stopping the listener lets the SocketException from the interrupted
        // accept match the cancellation filter in AcceptConnectionsAsync.
        await _listenerCts.CancelAsync();
        _listener?.Stop();
        _listener = null;

        if (_acceptTask is not null)
        {
            try { await _acceptTask; }
            catch (OperationCanceledException) { }
        }

        // TryComplete does not throw if the accept loop has already completed the writer with an
        // error.
        _channel.Writer.TryComplete();
        _connectionSemaphore.Dispose();
        _listenerCts.Dispose();
    }

    private void StartListening(CancellationToken externalCt)
    {
        // Keeps repeated calls from binding the port a second time.
        if (_listener is not null) return;  // Already started.

        _listener = new TcpListener(IPAddress.Any, _options.Port);
        _listener.Start();
        _logger.LogInformation(
            "tcp_direct listener started on port {Port} ({Framing}), max connections {Max}",
            _options.Port, _options.Framing, _options.MaxConcurrentConnections);

        // Linked source so external cancellation also stops accepting.
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_listenerCts.Token, externalCt);
        _acceptTask = AcceptConnectionsAsync(linkedCts.Token);
    }

    private async Task AcceptConnectionsAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The permit is taken before accepting, so when all permits are in use no further
                // connections are accepted and new peers wait in the listener backlog.
                await _connectionSemaphore.WaitAsync(ct).ConfigureAwait(false);
                TcpClient client;
                try
                {
                    client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // No connection owns this permit, so it is returned here rather than in
                    // HandleConnectionAsync.
                    _connectionSemaphore.Release();
                    return;
                }
                catch (SocketException ex) when (ct.IsCancellationRequested)
                {
                    _connectionSemaphore.Release();
                    _logger.LogDebug(ex, "Listener socket closed during shutdown");
                    return;
                }

                var connectionId = Guid.NewGuid();
                // RemoteEndPoint can be null, so the text "unknown" is used for logs and metadata.
                var remoteEndpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
                _logger.LogDebug("Accepted connection {ConnectionId} from {RemoteEndpoint}",
                    connectionId, remoteEndpoint);

                // Don't await — let each connection's read loop run
                // independently. The semaphore caps total concurrency.
                _ = HandleConnectionAsync(client, connectionId, remoteEndpoint, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in tcp_direct accept loop");
            // Completing with the exception makes the consumer's await foreach fail instead of
            // waiting forever for messages that will not come.
            _channel.Writer.TryComplete(ex);
        }
    }

    private async Task HandleConnectionAsync(
        TcpClient client, Guid connectionId, string remoteEndpoint, CancellationToken ct)
    {
        try
        {
            using (client)
            {
                // The stream belongs to the client, so disposing the client at the end of the
                // using block closes it.
                var stream = client.GetStream();

                if (_preSharedKeyBytes is not null)
                {
                    var ok = await ValidatePreSharedKeyAsync(stream, connectionId, remoteEndpoint, ct).ConfigureAwait(false);
                    // A failed handshake returns before any frame is read; the finally block still
                    // releases the permit and the using block closes the socket.
                    if (!ok) return;
                }

                // A new reader is created for each connection, so no reader instance is shared
                // between concurrent read loops.
                var frameReader = CreateFrameReader();
                while (!ct.IsCancellationRequested)
                {
                    string? payload;
                    try
                    {
                        payload = await frameReader.ReadFrameAsync(stream, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    // With length-prefix framing, null also results from an announced length above
                    // MaxFrameBytes or from an I/O error mid-frame; in every case the connection
                    // is closed.
                    if (payload is null)
                    {
                        // Clean EOF — peer closed gracefully.
                        break;
                    }

                    var msg = new IngestedMessage(
                        InterfaceId: _options.InterfaceId,
                        RawContent: payload,
                        SourceType: SourceType,
                        FilePath: null,
                        ReceivedAt: DateTimeOffset.UtcNow,
                        Metadata: new Dictionary<string, string>
                        {
                            ["remote_endpoint"] = remoteEndpoint,
                            ["connection_id"] = connectionId.ToString(),
                            ["framing"] = FramingMetadataValue(_options.Framing)
                        });

                    // When the channel holds 10,000 messages this wait blocks the connection's
                    // loop, so no more bytes are read from that socket until the consumer catches
                    // up.
                    await _channel.Writer.WriteAsync(msg, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown.
        }
        catch (Exception ex)
        {
            // Connection-level failures don't poison the whole source —
            // log and continue accepting other connections.
            _logger.LogWarning(ex, "Connection {ConnectionId} terminated with error", connectionId);
        }
        finally
        {
            // Runs on every exit path, including a failed handshake and cancellation, returning
            // the permit taken in the accept loop.
            _connectionSemaphore.Release();
            _logger.LogDebug("Connection {ConnectionId} closed", connectionId);
        }
    }

    private async Task<bool> ValidatePreSharedKeyAsync(
        Stream stream, Guid connectionId, string remoteEndpoint, CancellationToken ct)
    {
        // Read exactly the key length worth of bytes. If the peer
        // disconnects, close the connection. Constant-time compare
        // via ReadOnlySpan.
        var keyLength = _preSharedKeyBytes!.Length;
        // The handshake is the first keyLength bytes of the stream; anything after them is read as
        // framed data.
        var received = new byte[keyLength];
        var offset = 0;

        while (offset < keyLength)
        {
            int read;
            try
            {
                // ReadAsync may return fewer bytes than requested, so the loop keeps reading at
                // the current offset until the buffer is full.
                read = await stream.ReadAsync(received.AsMemory(offset), ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                _logger.LogWarning(
                    "Connection {ConnectionId} from {RemoteEndpoint} closed before PSK handshake completed",
                    connectionId, remoteEndpoint);
                return false;
            }

            if (read == 0)
            {
                _logger.LogWarning(
                    "Connection {ConnectionId} from {RemoteEndpoint} closed before PSK handshake completed",
                    connectionId, remoteEndpoint);
                return false;
            }
            offset += read;
        }

        // The receive buffer is always exactly the key length, so the comparison reaches the
        // byte-by-byte check and never takes its length-mismatch exit.
        if (!CryptographicEqual(received, _preSharedKeyBytes))
        {
            _logger.LogWarning(
                "Connection {ConnectionId} from {RemoteEndpoint} failed PSK handshake; closing",
                connectionId, remoteEndpoint);
            return false;
        }

        return true;
    }

    private static bool CryptographicEqual(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Constant-time compare to defeat timing oracles; the manual
        // loop is fine for fixed-length compare.
        if (a.Length != b.Length) return false;
        // Each byte's XOR is OR-ed into diff, so a single mismatch makes it nonzero; for example
        // 0x41 against 0x43 gives 0x02. Every byte is visited whatever the position of the first
        // difference.
        var diff = 0;
        for (var i = 0; i < a.Length; i++)
        {
            diff |= a[i] ^ b[i];
        }
        return diff == 0;
    }

    /// <summary>
    /// Known modes map to fixed snake_case strings; any other mode falls back to its lowercased
    /// enum name.
    /// </summary>
    private static string FramingMetadataValue(TcpFramingMode mode) => mode switch
    {
        TcpFramingMode.Mllp => "mllp",
        TcpFramingMode.LengthPrefix => "length_prefix",
        TcpFramingMode.LineDelimited => "line_delimited",
        _ => mode.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// LengthPrefix and LineDelimited readers receive MaxFrameBytes. An unknown mode throws inside
    /// HandleConnectionAsync, where it is logged as a connection error.
    /// </summary>
    private Framing.ITcpFrameReader CreateFrameReader() => _options.Framing switch
    {
        TcpFramingMode.Mllp => new Framing.MllpFrameReader(_loggerFactory?.CreateLogger<Framing.MllpFrameReader>()),
        TcpFramingMode.LengthPrefix => new Framing.LengthPrefixFrameReader(_options.MaxFrameBytes, _loggerFactory?.CreateLogger<Framing.LengthPrefixFrameReader>()),
        TcpFramingMode.LineDelimited => new Framing.LineDelimitedFrameReader(_options.MaxFrameBytes, _loggerFactory?.CreateLogger<Framing.LineDelimitedFrameReader>()),
        _ => throw new InvalidOperationException($"Unsupported framing mode: {_options.Framing}")
    };
}
