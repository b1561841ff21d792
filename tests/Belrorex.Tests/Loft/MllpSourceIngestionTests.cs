using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Core.Infrastructure.Transport.Mllp;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Ingestion;
using Belrorex.Tests.Bridge;
using Xunit;

namespace Belrorex.Tests.Loft;

public class MllpSourceIngestionTests
{
    [Fact]
    public async Task An_mllp_source_from_configuration_acks_a_framed_message_and_publishes_it()
    {
        const string hl7 = "MSH|^~\\&|LAB|HOSP|LOFT|HOSP|20260101120000||ORU^R01|MSG0001|P|2.5\rPID|1||12345";
        var port = Loopback.FreePort();
        var config = new YamlSourceConfigurationLoader(NullLogger<YamlSourceConfigurationLoader>.Instance).Parse(
            $"sources:\n  - name: lab\n    type: mllp\n    port: {port}\n");

        var bus = new ChannelMessageBus(new IngestionOptions(), NullLogger<ChannelMessageBus>.Instance);
        await using var registry = new MessageSourceRegistry(bus, NullLogger<MessageSourceRegistry>.Instance);
        registry.RegisterFromConfiguration(config);

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var received = FirstAsync(bus.SubscribeAsync("ingest", timeout.Token));
        await registry.StartAllAsync(timeout.Token);

        using var client = new TcpClient();
        await ConnectWhenListeningAsync(client, port, timeout.Token);
        var stream = client.GetStream();
        await stream.WriteAsync(MllpCodec.Encode(hl7), timeout.Token);

        var ack = await ReadFrameAsync(stream, timeout.Token);
        var message = await received;

        Assert.Contains("MSA|AA|MSG0001", ack);
        Assert.Equal(hl7, message.RawContent);
        Assert.Equal("mllp-lab", message.InterfaceId);
        Assert.Equal("mllp", message.SourceType);
    }

    private static async Task<IngestedMessage> FirstAsync(IAsyncEnumerable<IngestedMessage> messages)
    {
        await foreach (var message in messages)
            return message;
        throw new InvalidOperationException("The bus ended without a message.");
    }

    private static async Task<string> ReadFrameAsync(NetworkStream stream, CancellationToken ct)
    {
        var received = new List<byte>();
        var buffer = new byte[1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0)
                throw new IOException("The listener closed the connection before acknowledging.");
            received.AddRange(buffer.AsSpan(0, read).ToArray());
            if (MllpCodec.TryDecode(received.ToArray(), out var frame, out _))
                return frame;
        }
    }

    private static async Task ConnectWhenListeningAsync(TcpClient client, int port, CancellationToken ct)
    {
        // The listener starts when the registry begins streaming the source, so retry briefly.
        while (true)
        {
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port, ct);
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(50, ct);
            }
        }
    }
}
