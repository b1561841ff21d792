using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Belrorex.Core.Application.Interfaces.Intelligence.Runtime;
using Belrorex.Tests.Bridge;
using Xunit;

namespace Belrorex.Tests.Ai;

/// <summary>
/// The AI routes through the started Bridge: J71 the catalogs, J74 on-device models over the Ollama
/// stand-in, J67 chat, J68 the agent, J69 agent runs and J70 health and probe over the AI provider stand-in,
/// J72 the topology verdict, J73 managed enrollment over the account control-plane stand-in.
/// </summary>
public class AiJobTests
{
    [Fact]
    public async Task The_capability_playbook_and_journey_catalogs_are_served()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var capabilities = await DataAsync(await client.GetAsync("/api/ai/capabilities"));
        var playbooks = await DataAsync(await client.GetAsync("/api/ai/playbooks?product=loft"));
        var journeys = await DataAsync(await client.GetAsync("/api/ai/journeys"));

        Assert.Contains(capabilities.GetProperty("capabilities").EnumerateArray(), c => c.GetProperty("id").GetString() == "loft.triage.alert-cluster");
        Assert.Contains(playbooks.GetProperty("playbooks").EnumerateArray(), p => p.GetProperty("playbookId").GetString() == "loft.playbook.triage-alert-cluster");
        Assert.All(playbooks.GetProperty("playbooks").EnumerateArray(), p => Assert.Equal("loft", p.GetProperty("product").GetString()));
        Assert.Equal(JsonValueKind.Array, journeys.GetProperty("journeys").ValueKind);
    }

    [Fact]
    public async Task A_model_pulled_through_the_ollama_runtime_is_listed_as_pulled()
    {
        const int port = 5263;
        using var stub = await StandIn.StartAsync(Path.Combine("ollama", "ollama_stub.py"), port);
        using var bridge = new BridgeFactory();
        var app = bridge.WithWebHostBuilder(builder => builder.UseSetting("Ollama:BaseUrl", $"http://127.0.0.1:{port}"));
        var client = app.CreateClient();

        var catalog = await DataAsync(await client.GetAsync("/api/ai/models/catalog"));
        Assert.Contains(catalog.GetProperty("models").EnumerateArray(), m => m.GetProperty("id").GetString() == "llama3.2-3b");

        var pulled = await DataAsync(await client.PostAsJsonAsync("/api/ai/models/pull", new { modelId = "llama3.2-3b" }));
        Assert.Equal("llama3.2:3b", pulled.GetProperty("tag").GetString());
        Assert.True(pulled.GetProperty("active").GetBoolean());
        Assert.NotNull(app.Services.GetRequiredService<IOllamaActivityMonitor>().LastActivityUtc); // the idle stop may now release it

        var streamed = await client.PostAsJsonAsync("/api/ai/models/pull/stream", new { modelId = "qwen2.5-7b" });
        var lines = (await streamed.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        Assert.Equal("done", lines[^1].GetProperty("type").GetString());
        Assert.Equal("qwen2.5:7b", lines[^1].GetProperty("model").GetProperty("tag").GetString());

        var status = await DataAsync(await client.GetAsync("/api/ai/models/status"));
        Assert.True(status.GetProperty("ollamaAvailable").GetBoolean());
        Assert.Equal(["llama3.2:3b", "qwen2.5:7b"], status.GetProperty("pulledTags").EnumerateArray().Select(t => t.GetString()).Order());
    }

    [Fact]
    public async Task Chat_answers_from_the_provider_whole_and_streamed_and_refuses_an_empty_conversation()
    {
        const int port = 5264;
        using var stub = await StandIn.StartAsync(Path.Combine("ai-provider", "ai_provider_stub.py"), port);
        using var bridge = new BridgeFactory();
        var client = AiClient(bridge, port);
        var chat = new { messages = new[] { new { role = "user", content = "hello there" } } };

        var reply = await DataAsync(await client.PostAsJsonAsync("/api/ai/chat", chat));
        Assert.Equal("stub", reply.GetProperty("providerId").GetString());
        Assert.Contains("\"hello there\" (2 words", reply.GetProperty("response").GetString());

        var streamed = await client.PostAsJsonAsync("/api/ai/chat-stream", chat);
        var chunks = (await streamed.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        Assert.Equal(reply.GetProperty("response").GetString(), string.Concat(chunks.Where(c => c.TryGetProperty("delta", out _)).Select(c => c.GetProperty("delta").GetString())).Trim());
        Assert.True(chunks[^1].GetProperty("done").GetBoolean());

        var empty = await client.PostAsJsonAsync("/api/ai/chat", new { messages = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task The_agent_answers_whole_and_streamed_from_the_provider()
    {
        const int port = 5265;
        using var stub = await StandIn.StartAsync(Path.Combine("ai-provider", "ai_provider_stub.py"), port);
        using var bridge = new BridgeFactory();
        var client = AiClient(bridge, port);
        var run = new { prompt = "hello agent", product = "Loft" };

        var whole = await DataAsync(await client.PostAsJsonAsync("/api/ai/agent", run));
        Assert.Equal("Completed", whole.GetProperty("status").GetString());
        Assert.Contains("\"hello agent\" (2 words", whole.GetProperty("finalAnswer").GetString());

        // A product with no tools of its own gets a turn without them.
        var streamed = await client.PostAsJsonAsync("/api/ai/agent-stream", new { prompt = "hello agent", product = "post" });
        var events = (await streamed.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        Assert.True(events[^1].GetProperty("done").GetBoolean());
        Assert.Equal(whole.GetProperty("finalAnswer").GetString(), events[^1].GetProperty("finalAnswer").GetString());
    }

    [Fact]
    public async Task A_started_agent_run_completes_and_then_can_be_neither_stopped_nor_resumed()
    {
        const int port = 5266;
        using var stub = await StandIn.StartAsync(Path.Combine("ai-provider", "ai_provider_stub.py"), port);
        using var bridge = new BridgeFactory();
        var client = AiClient(bridge, port);

        var runId = (await DataAsync(await client.PostAsJsonAsync("/api/ai/agent-runs", new { prompt = "hello run", product = "Loft" }))).GetProperty("runId").GetString();
        JsonElement snapshot = default;
        for (var waited = 0; waited < 200; waited++)
        {
            snapshot = await DataAsync(await client.GetAsync($"/api/ai/agent-runs/{runId}"));
            if (snapshot.GetProperty("state").GetString() == "Completed")
                break;
            await Task.Delay(50);
        }

        Assert.Equal("Completed", snapshot.GetProperty("state").GetString());
        Assert.Contains("\"hello run\"", snapshot.GetProperty("finalAnswer").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/ai/agent-runs/{runId}/stop", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync($"/api/ai/agent-runs/{runId}/resume", null)).StatusCode);
    }

    [Fact]
    public async Task A_run_stopped_while_the_provider_is_still_answering_pauses_and_resumes_to_completion()
    {
        const int port = 5268;
        using var stub = await StandIn.StartAsync(Path.Combine("ai-provider", "ai_provider_stub.py"), port, "--delay", "2");
        using var bridge = new BridgeFactory();
        var client = AiClient(bridge, port);

        var runId = (await DataAsync(await client.PostAsJsonAsync("/api/ai/agent-runs", new { prompt = "hello slow run", product = "Loft" }))).GetProperty("runId").GetString();
        var stopped = await DataAsync(await client.PostAsync($"/api/ai/agent-runs/{runId}/stop", null));
        Assert.Equal("Paused", stopped.GetProperty("state").GetString());
        Assert.Equal("stopped-by-user", stopped.GetProperty("pauseReason").GetString());

        Assert.Equal("Running", (await DataAsync(await client.PostAsync($"/api/ai/agent-runs/{runId}/resume", null))).GetProperty("state").GetString());
        var snapshot = await DataAsync(await client.GetAsync($"/api/ai/agent-runs/{runId}"));
        for (var waited = 0; waited < 200 && snapshot.GetProperty("state").GetString() == "Running"; waited++)
        {
            await Task.Delay(50);
            snapshot = await DataAsync(await client.GetAsync($"/api/ai/agent-runs/{runId}"));
        }

        Assert.Equal("Completed", snapshot.GetProperty("state").GetString());
        Assert.Contains("\"hello slow run\"", snapshot.GetProperty("finalAnswer").GetString());
    }

    [Fact]
    public async Task Health_asks_for_the_capability_test_until_the_probe_grades_the_provider()
    {
        const int port = 5267;
        using var stub = await StandIn.StartAsync(Path.Combine("ai-provider", "ai_provider_stub.py"), port);
        using var bridge = new BridgeFactory();
        var client = AiClient(bridge, port);

        var before = await DataAsync(await client.GetAsync("/api/ai/health"));
        Assert.True(before.GetProperty("capability").GetProperty("probeRequired").GetBoolean());

        var probe = await DataAsync(await client.PostAsJsonAsync("/api/ai/config/probe", new { provider = "stub" }));
        Assert.Equal("native", probe.GetProperty("probe").GetProperty("grade").GetString());

        var after = await DataAsync(await client.GetAsync("/api/ai/health"));
        Assert.True(after.GetProperty("capability").GetProperty("capable").GetBoolean());
        Assert.Equal("probe", after.GetProperty("capability").GetProperty("evidence").GetString());
    }

    [Fact]
    public async Task A_free_capability_is_admitted_on_the_free_tier_and_refused_for_another_product()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var admitted = await DataAsync(await client.PostAsJsonAsync("/api/ai/topology/verdict", new { capabilityId = "loft.triage.alert-cluster", product = "loft", dataClass = "OperationalEvidence", requiredContextTokens = 1000 }));
        var refused = await DataAsync(await client.PostAsJsonAsync("/api/ai/topology/verdict", new { capabilityId = "loft.triage.alert-cluster", product = "post", dataClass = "OperationalEvidence", requiredContextTokens = 1000 }));

        Assert.True(admitted.GetProperty("admitted").GetBoolean());
        Assert.False(refused.GetProperty("admitted").GetBoolean());
        Assert.Equal("refused", refused.GetProperty("band").GetString());
        Assert.Contains(refused.GetProperty("reasons").EnumerateArray(), r => r.GetProperty("code").GetString() == "PRODUCT_MISMATCH");
    }

    [Fact]
    public async Task A_device_enrolls_with_the_account_control_plane_syncs_its_policy_finds_its_vault_unreachable_and_disconnects()
    {
        const int port = 5270;
        using var bridge = new BridgeFactory();
        var policy = Path.Combine(bridge.DataPath, "policy.json");
        var descriptor = Path.Combine(bridge.DataPath, "credential-references.json");
        await File.WriteAllTextAsync(policy, """
            {"revision": 1, "credentialReferences": [{"referenceId": "ref-1", "version": "v1", "updatedAt": "2026-12-13T10:00:00Z",
             "kind": "azure-key-vault", "providerId": "openai", "custodyMode": "customer-vault"}]}
            """);
        using var stub = await StandIn.StartAsync(Path.Combine("account-control-plane", "account_control_plane_stub.py"), port, "--org", "t1:Acme:acme:admin", "--policy", policy);
        var client = bridge.WithWebHostBuilder(builder => builder.UseSetting("LumenAdmin:Enabled", "true").UseSetting("LumenAdmin:AccountBaseUrl", $"http://127.0.0.1:{port}")
            .UseSetting("LumenCredentials:CustomerVaultEnabled", "true").UseSetting("LumenCredentials:DescriptorPath", descriptor)).CreateClient();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "account-token");

        var organizations = await DataAsync(await client.GetAsync("/api/ai/admin/organizations"));
        Assert.Equal("Acme", organizations[0].GetProperty("name").GetString());

        var enrolled = await DataAsync(await client.PostAsJsonAsync("/api/ai/admin/enrollment/start", new { tenantId = "t1", displayName = "Dev box" }));
        Assert.Equal("managed", enrolled.GetProperty("managementMode").GetString());
        Assert.Equal("active", enrolled.GetProperty("deviceStatus").GetString());

        var synced = await DataAsync(await client.PostAsync("/api/ai/admin/sync", null));
        Assert.Equal(1, synced.GetProperty("policyRevision").GetInt32());
        Assert.Equal("fresh", synced.GetProperty("policyFreshness").GetString());

        // The descriptor names a vault nothing listens at: the client's retries fail and the reference reads unhealthy.
        await File.WriteAllTextAsync(descriptor, $$"""
            {"contractVersion": 1, "references": {"ref-1": {"kind": "azure-key-vault", "providerId": "openai", "tenantId": "t1",
             "deviceId": "{{enrolled.GetProperty("deviceId").GetString()}}", "vaultUri": "https://127.0.0.1:{{Loopback.FreePort()}}",
             "secretName": "openai-key", "identity": {"mode": "managed-identity"} } } }
            """);
        File.SetUnixFileMode(descriptor, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var credential = (await DataAsync(await client.GetAsync("/api/ai/admin/credentials")))[0];
        Assert.Equal("unhealthy", credential.GetProperty("status").GetString());
        Assert.Equal("VAULT_PROVIDER_UNAVAILABLE", credential.GetProperty("reasonCode").GetString());

        Assert.True((await DataAsync(await client.DeleteAsync("/api/ai/admin/enrollment"))).GetProperty("removed").GetBoolean());
        Assert.False((await DataAsync(await client.GetAsync("/api/ai/admin/status"))).GetProperty("enrolled").GetBoolean());
    }

    private static HttpClient AiClient(BridgeFactory bridge, int port) =>
        bridge.WithWebHostBuilder(builder => builder.UseSetting("AI:Providers:stub:Endpoint", $"http://127.0.0.1:{port}")).CreateClient();

    private static async Task<JsonElement> DataAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        var root = JsonDocument.Parse(body).RootElement;
        Assert.True(root.GetProperty("success").GetBoolean(), body);
        return root.GetProperty("data");
    }
}
