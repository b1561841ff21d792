using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorex.Tests.Bridge;
using Xunit;

namespace Belrorex.Tests.LoftRoutes;

/// <summary>The Loft routes under /api/loft (issue 13), through the started Bridge.</summary>
public class LoftRoutesJobTests
{
    private const string ValidAdt =
        "MSH|^~\\&|A|B|C|D|20240101120000||ADT^A01^ADT_A01|M1|P|2.5\rEVN|A01|20240101120000\rPID|1||123^^^H^MR||Doe^John||19800101|M\rPV1|1|I\r";

    private const string AdtMissingSegments =
        "MSH|^~\\&|A|B|C|D|20240101120000||ADT^A01|M2|P|2.5\rPID|1||123^^^H^MR||Doe^John\r";

    [Fact]
    public async Task Interfaces_watch_their_folder_once_enabled_and_count_valid_and_invalid_messages()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var watched = Directory.CreateTempSubdirectory("loft-if-a-").FullName;
        var other = Directory.CreateTempSubdirectory("loft-if-b-").FullName;
        try
        {
            var nameless = await client.PostAsJsonAsync("/api/loft/interfaces", new { directoryPath = other });
            Assert.Equal(HttpStatusCode.BadRequest, nameless.StatusCode);

            var id = await CreateInterfaceAsync(client, "A", watched);
            await CreateInterfaceAsync(client, "B", other);
            var enabled = await client.PutAsJsonAsync($"/api/loft/interfaces/{id}", new { enabled = true });
            Assert.Equal("active", (await DataAsync(enabled)).GetProperty("status").GetString());

            await File.WriteAllTextAsync(Path.Combine(other, "ignored.hl7"), ValidAdt);
            JsonElement metrics = default;
            for (var i = 0; i < 60; i++)
            {
                if (i % 10 == 0)
                {
                    // The watcher picks the interface up on its next 5 s round; drop the files again until it has.
                    await File.WriteAllTextAsync(Path.Combine(watched, $"good{i}.hl7"), ValidAdt);
                    await File.WriteAllTextAsync(Path.Combine(watched, $"bad{i}.hl7"), AdtMissingSegments);
                }
                await Task.Delay(500);
                metrics = await DataAsync(await client.GetAsync($"/api/loft/interfaces/{id}/metrics"));
                if (metrics.GetProperty("totalMessagesProcessed").GetInt32() >= 2)
                    break;
            }

            Assert.Equal(2, metrics.GetProperty("totalMessagesProcessed").GetInt32());
            Assert.Equal(1, metrics.GetProperty("totalSuccesses").GetInt32());
            Assert.Equal(2, metrics.GetProperty("totalErrors").GetInt32()); // EVN and PV1 missing
            Assert.Equal(2, metrics.GetProperty("hourlyBreakdown")[0].GetProperty("messagesProcessed").GetInt32());
        }
        finally
        {
            Directory.Delete(watched, recursive: true);
            Directory.Delete(other, recursive: true);
        }
    }

    private static async Task<string> CreateInterfaceAsync(HttpClient client, string name, string folder)
    {
        var response = await client.PostAsJsonAsync("/api/loft/interfaces", new { name, directoryPath = folder });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await DataAsync(response)).GetProperty("id").GetString()!;
    }

    private static async Task<JsonElement> DataAsync(HttpResponseMessage response)
    {
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return body.RootElement.GetProperty("data").Clone();
    }
}
