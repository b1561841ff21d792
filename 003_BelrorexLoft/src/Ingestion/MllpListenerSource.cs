/*
 * Accepts TCP connections on a configured port, optionally wraps each one in TLS, splits the byte
 * stream into MLLP frames and turns each frame into an IngestedMessage queued on a bounded channel
 * that StreamMessagesAsync drains. The first enumeration starts the listener and a background
 * accept loop, and each accepted client runs in its own task that holds one semaphore slot until
 * it ends. A frame is acknowledged only after its message is queued, and bytes outside a frame get
 * a negative acknowledgement. DisposeAsync cancels the shared token source, stops the listener,
 * waits for the accept loop and completes the channel.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Belrorex.Core.Infrastructure.Transport.Mllp;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// An inbound MLLP TCP listener that accepts HL7 v2 connections and yields parsed messages.
/// </summary>
/// <remarks>
/// <para>
/// It binds a TCP listener on the configured port and accepts concurrent MLLP connections
/// from external HL7 systems.
/// </para>
/// <para>
/// Connection concurrency is bounded by a semaphore. When all connection slots are occupied,
/// new connections wait until a slot frees up — providing natural backpressure.
/// </para>
/// </remarks>
public sealed class MllpListenerSource : IMessageSource, IAsyncDisposable
{
    private readonly MllpListenerOptions _options;
    private readonly ILogger<MllpListenerSource> _logger;
    private readonly Channel<IngestedMessage> _channel;
    /// <summary>
    /// Counts free connection slots: the accept loop takes one before each accept, and either
    /// HandleConnectionAsync or an accept that fails during shutdown gives it back.
    /// </summary>
    private readonly SemaphoreSlim _connectionSemaphore;
    /// <summary>
    /// Cancelled by DisposeAsync and linked with the caller's token, so either one stops the accept
    /// loop and every connection.
    /// </summary>
    private readonly CancellationTokenSource _listenerCts = new();
    /// <summary>
    /// Null until StartListening runs and again after DisposeAsync; a non-null value marks the
    /// listener as started.
    /// </summary>
    private TcpListener? _listener;
    private Task? _acceptTask;

    /// <inheritdoc />
    public string SourceType => "mllp";

    /// <summary>
    /// Initializes a new instance of the <see cref="MllpListenerSource"/> class.
    /// </summary>
    /// <param name="options">Listener configuration.</param>
    /// <param name="logger">Logger instance.</param>
    public MllpListenerSource(MllpListenerOptions options, ILogger<MllpListenerSource> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Initial and maximum counts are both MaxConnections, so with 10 the eleventh client is
        // not accepted until one of the ten closes.
        _connectionSemaphore = new SemaphoreSlim(options.MaxConnections, options.MaxConnections);

        // Bounded channel to decouple TCP receive from message processing.
        // Capacity provides natural backpressure if processing falls behind.
        _channel = Channel.CreateBounded<IngestedMessage>(new BoundedChannelOptions(10_000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync(
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The listener starts on the first enumeration rather than at construction; a later
        // enumeration skips the start and shares the same channel.
        StartListening(ct);

        // Ends when the writer is completed, either by DisposeAsync or by the accept loop's error
        // path, whose stored exception is rethrown here.
        await foreach (var message in _channel.Reader.ReadAllAsync(ct))
        {
            yield return message;
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Cancelling before Stop lets the accept loop and connection reads see the token before
        // the listening socket closes under them.
        await _listenerCts.CancelAsync();
        _listener?.Stop();
        _listener = null;

        if (_acceptTask is not null)
        {
            // Waiting here ensures the accept loop no longer touches the semaphore before it is
            // disposed below.
            try { await _acceptTask; }
            catch (OperationCanceledException) { /* expected */ }
        }

        // TryComplete, because the accept loop may already have completed the writer with an
        // error.
        _channel.Writer.TryComplete();
        _connectionSemaphore.Dispose();
        _listenerCts.Dispose();
    }

    private void StartListening(CancellationToken externalCt)
    {
        if (_listener is not null) return; // Already started

        // IPAddress.Any binds every IPv4 interface on the port.
        _listener = new TcpListener(IPAddress.Any, _options.Port);
        _listener.Start();

        _logger.LogInformation(
            "MLLP listener started on port {Port}, max connections {MaxConnections}",
            _options.Port, _options.MaxConnections);

        // The linked token fires on DisposeAsync or when the caller cancels the enumeration, and
        // it is passed to the loop and to every connection.
        var linkedCt = CancellationTokenSource.CreateLinkedTokenSource(_listenerCts.Token, externalCt);
        _acceptTask = AcceptConnectionsAsync(linkedCt.Token);
    }

    private async Task AcceptConnectionsAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Taking the slot before accepting means that while all slots are busy no accept
                // is issued and new clients wait in the OS backlog.
                await _connectionSemaphore.WaitAsync(ct);

                TcpClient client;
                try
                {
                    client = await _listener!.AcceptTcpClientAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    // The slot was taken but no client arrived, so it must be returned or capacity
                    // shrinks for good.
                    _connectionSemaphore.Release();
                    break;
                }
                catch (SocketException ex) when (ct.IsCancellationRequested)
                {
                    _connectionSemaphore.Release();
                    _logger.LogDebug(ex, "Listener socket closed during shutdown");
                    break;
                }

                var connectionId = Guid.NewGuid();
                var remoteEndpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";

                _logger.LogDebug(
                    "Accepted connection {ConnectionId} from {RemoteEndpoint}",
                    connectionId, remoteEndpoint);

                // Handle the connection in a fire-and-forget task.
                // The semaphore is released when the connection task completes.
                _ = HandleConnectionAsync(client, connectionId, remoteEndpoint, ct);
            }
        }
        catch (OperationCanceledException) { /* Expected on shutdown */ }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in MLLP accept loop");
            // Completing with the exception makes readers of StreamMessagesAsync fail with it
            // instead of waiting forever.
            _channel.Writer.TryComplete(ex);
        }
    }

    private async Task HandleConnectionAsync(
        TcpClient client,
        Guid connectionId,
        string remoteEndpoint,
        CancellationToken ct)
    {
        try
        {
            using (client)
            {
                Stream stream = client.GetStream();

                // Upgrade to TLS if configured
                if (_options.TlsCertificatePath is not null)
                {
                    var sslStream = new SslStream(stream, leaveInnerStreamOpen: false);
                    var cert = new X509Certificate2(_options.TlsCertificatePath);
                    // No client certificate is requested, and certificate revocation is checked.
                    await sslStream.AuthenticateAsServerAsync(cert, false, true);
                    stream = sslStream;
                }

                await ProcessMllpStreamAsync(stream, connectionId, remoteEndpoint, ct);
            }
        }
        catch (OperationCanceledException) { /* Expected on channel shutdown */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Connection {ConnectionId} terminated with error", connectionId);
        }
        finally
        {
            // Runs exactly once per accepted client, matching the WaitAsync in the accept loop.
            _connectionSemaphore.Release();
            _logger.LogDebug("Connection {ConnectionId} closed", connectionId);
        }
    }

    private async Task ProcessMllpStreamAsync(
        Stream stream,
        Guid connectionId,
        string remoteEndpoint,
        CancellationToken ct)
    {
        // messageBuffer holds one frame's payload, and inMessage and awaitingTrailingCr carry
        // framing state across reads.
        var buffer = new byte[65536];
        var messageBuffer = new MemoryStream();
        bool inMessage = false;
        bool awaitingTrailingCr = false;

        while (!ct.IsCancellationRequested)
        {
            int bytesRead;
            try
            {
                bytesRead = await stream.ReadAsync(buffer, ct);
            }
            catch (IOException)
            {
                // A read failure is treated like a closed connection and ends the loop without
                // logging.
                break;
            }

            if (bytesRead == 0) break; // Connection closed

            for (int i = 0; i < bytesRead; i++)
            {
                byte b = buffer[i];

                // The CR that ends a frame may arrive in the next read
                if (awaitingTrailingCr)
                {
                    // Example: one read ends with the end-block byte and the next begins with CR,
                    // so that CR is skipped here; any other byte is processed normally.
                    awaitingTrailingCr = false;
                    if (b == MllpCodec.CarriageReturn)
                        continue;
                }

                if (!inMessage)
                {
                    // A start block clears leftover bytes, so a frame cut short by a new start
                    // block is dropped.
                    if (b == MllpCodec.StartOfBlock)
                    {
                        inMessage = true;
                        messageBuffer.SetLength(0);
                    }
                    else
                    {
                        // Data outside a frame — NAK and skip
                        _logger.LogWarning(
                            "Connection {ConnectionId}: received data outside MLLP frame, sending NAK",
                            connectionId);
                        // A NAK goes out per stray byte, so a five-byte stray run produces five
                        // NAKs.
                        await SendNakAsync(stream, ct);
                    }
                    continue;
                }

                // End of block
                if (b == MllpCodec.EndOfBlock)
                {
                    // Consume the CR that should follow
                    if (i + 1 < bytesRead && buffer[i + 1] == MllpCodec.CarriageReturn)
                        i++;
                    else if (i + 1 == bytesRead)
                        awaitingTrailingCr = true;

                    inMessage = false;

                    // GetBuffer avoids a copy, and Length limits decoding to the bytes actually
                    // written, since the backing array can be larger.
                    string hl7Content = System.Text.Encoding.UTF8
                        .GetString(messageBuffer.GetBuffer(), 0, (int)messageBuffer.Length);

                    // Parse MSH for sending app and control ID for ACK
                    var (sendingApp, controlId) = ExtractMshFields(hl7Content);

                    // Queue the parsed message for downstream processing
                    var metadata = new Dictionary<string, string>
                    {
                        ["remote_endpoint"] = remoteEndpoint,
                        ["connection_id"] = connectionId.ToString()
                    };
                    var msg = new IngestedMessage(
                        _options.InterfaceId,
                        hl7Content,
                        SourceType,
                        FilePath: null,
                        DateTimeOffset.UtcNow,
                        metadata);

                    // If this waits on a full channel or throws, no ACK is sent, so the sender is
                    // not told the message arrived.
                    await _channel.Writer.WriteAsync(msg, ct);

                    // ACK only once the message is queued, so a write that fails leaves the sender to resend
                    await SendAckAsync(stream, sendingApp, controlId, ct);
                }
                else
                {
                    messageBuffer.WriteByte(b);
                }
            }
        }
    }

    private static (string sendingApp, string controlId) ExtractMshFields(string hl7Content)
    {
        // Splitting on '|' leaves "MSH" at index 0 and the encoding characters at 1, so index 2 is
        // the sending application and 9 the control ID; "MSH|^~\&|LAB|..." yields "LAB", and
        // missing fields give "UNKNOWN".
        int eolIndex = hl7Content.IndexOf('\r');
        string mshSegment = eolIndex >= 0 ? hl7Content[..eolIndex] : hl7Content;
        var fields = mshSegment.Split('|');

        string app = fields.Length > 2 ? fields[2] : "UNKNOWN";
        string controlId = fields.Length > 9 ? fields[9] : "UNKNOWN";

        return (app, controlId);
    }

    private static async Task SendAckAsync(Stream stream, string sendingApp, string controlId,
        CancellationToken ct)
    {
        string timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
        // MSA AA accepts the message and echoes the sender's control ID; the values are inserted
        // without escaping.
        var ack = $"MSH|^~\\&|ACK|ACK|{sendingApp}|{sendingApp}|{timestamp}||ACK|{controlId}|P|2.3\r" +
                  $"MSA|AA|{controlId}\r";
        await WriteMllpFramedAsync(stream, ack, ct);
    }

    private static async Task SendNakAsync(Stream stream, CancellationToken ct)
    {
        string timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
        // No control ID is available for stray bytes, so the NAK uses the fixed ID NAK001 with
        // code AE.
        var nak = $"MSH|^~\\&|ACK|ACK|||{timestamp}||ACK|NAK001|P|2.3\rMSA|AE|NAK001|Invalid MLLP framing\r";
        await WriteMllpFramedAsync(stream, nak, ct);
    }

    private static async Task WriteMllpFramedAsync(Stream stream, string message, CancellationToken ct)
    {
        var framed = MllpCodec.Encode(message);
        await stream.WriteAsync(framed, ct);
        // Flushing sends the reply at once rather than leaving it in a stream or TLS buffer.
        await stream.FlushAsync(ct);
    }
}
