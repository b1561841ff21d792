using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Infrastructure.Transport.Mllp;

namespace Belrorex.Loft.Mllp;

/// <summary>
/// Sends one HL7 message per connection over MLLP and reads the acknowledgment. Each call uses its
/// own connection, so concurrent sends do not share state.
/// </summary>
public sealed class MllpClient : IMllpClient
{
    private readonly ILogger<MllpClient> _logger;

    public MllpClient(ILogger<MllpClient> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<Result<MllpSendResult>> SendAsync(
        string host,
        int port,
        string hl7Message,
        MllpSendOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(host))
            return Result<MllpSendResult>.Failure(Error.Validation("host is required"));
        if (string.IsNullOrEmpty(hl7Message))
            return Result<MllpSendResult>.Failure(Error.Validation("hl7Message is required"));

        options ??= new MllpSendOptions();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(options.Timeout);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, timeout.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(MllpCodec.Encode(hl7Message), timeout.Token);
            await stream.FlushAsync(timeout.Token);

            var received = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                var read = await stream.ReadAsync(buffer, timeout.Token);
                if (read == 0)
                {
                    return Result<MllpSendResult>.Failure(Error.Create("MLLP_NO_ACK",
                        $"{host}:{port} closed the connection without an acknowledgment."));
                }

                received.Write(buffer, 0, read);
                var span = new ReadOnlySpan<byte>(received.GetBuffer(), 0, (int)received.Length);
                if (MllpCodec.TryDecode(span, out var ack, out _))
                    return Result<MllpSendResult>.Success(new MllpSendResult(ack, ReadAckCode(ack), stopwatch.Elapsed));
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Result<MllpSendResult>.Failure(Error.Create("MLLP_TIMEOUT",
                $"No acknowledgment from {host}:{port} within {options.Timeout}."));
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            _logger.LogWarning(ex, "MLLP send to {Host}:{Port} failed", host, port);
            return Result<MllpSendResult>.Failure(Error.Create("MLLP_SEND_FAILED", $"MLLP send to {host}:{port} failed: {ex.Message}"));
        }
    }

    /// <summary>MSA-1 of the acknowledgment, read with the field separator its MSH declares.</summary>
    private static string? ReadAckCode(string ack)
    {
        var separator = ack.Length > 3 && ack.StartsWith("MSH", StringComparison.Ordinal) ? ack[3] : '|';
        foreach (var segment in ack.Split('\r', '\n'))
        {
            if (!segment.StartsWith("MSA", StringComparison.Ordinal))
                continue;

            var fields = segment.Split(separator);
            return fields.Length > 1 && fields[1].Length > 0 ? fields[1] : null;
        }

        return null;
    }
}
