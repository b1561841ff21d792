using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorex.Tests.Bridge;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Belrorex.Tests.Platform;

/// <summary>Feature flags, local auth, billing, fleet, telemetry and MCP tool routes (J8-J10, J64-J66), through the started Bridge.</summary>
public class PlatformJobTests
{
    [Fact]
    public async Task Features_lists_the_configured_flags_evaluated_for_an_anonymous_caller()
    {
        using var bridge = new BridgeFactory();
        using var configured = bridge.WithWebHostBuilder(b => b
            .UseSetting("FeatureFlags:Flags:0:Name", "new-editor")
            .UseSetting("FeatureFlags:Flags:0:Enabled", "true")
            .UseSetting("FeatureFlags:Flags:1:Name", "half-rollout")
            .UseSetting("FeatureFlags:Flags:1:Enabled", "true")
            .UseSetting("FeatureFlags:Flags:1:Percentage", "50")
            .UseSetting("FeatureFlags:Flags:2:Name", "switched-off")
            .UseSetting("FeatureFlags:Flags:2:Enabled", "false"));

        var flags = await configured.CreateClient().GetFromJsonAsync<Dictionary<string, bool>>("/api/features");

        Assert.Equal(new Dictionary<string, bool> { ["new-editor"] = true, ["half-rollout"] = false, ["switched-off"] = false }, flags);
    }

    [Fact]
    public async Task Dev_login_sets_the_local_profile_and_licence_activation_with_a_made_up_key_is_refused()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var login = await client.PostAsJsonAsync("/api/auth/dev-login", new { email = "ana@example.org", tier = "pro" });
        using var profile = JsonDocument.Parse(await client.GetStringAsync("/api/auth/profile"));
        var activate = await client.PostAsJsonAsync("/api/auth/activate", new { email = "ana@example.org", licenseKey = "NOT-A-REAL-KEY" });
        using var refusal = JsonDocument.Parse(await activate.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var data = profile.RootElement.GetProperty("data");
        Assert.True(data.GetProperty("isAuthenticated").GetBoolean());
        Assert.Equal("ana@example.org", data.GetProperty("profile").GetProperty("email").GetString());
        Assert.Equal("ana", data.GetProperty("profile").GetProperty("username").GetString());
        Assert.Equal("professional", data.GetProperty("tier").GetString());
        // The made-up key fails the licence check, so the profile falls back to the free tier.
        Assert.Equal("free", refusal.RootElement.GetProperty("data").GetProperty("tier").GetString());
        Assert.Equal("free", refusal.RootElement.GetProperty("data").GetProperty("profile").GetProperty("tier").GetString());
    }

    [Fact]
    public async Task Billing_checkout_returns_the_success_url_and_the_subscription_of_a_free_local_user_is_unpaid()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        await client.PostAsJsonAsync("/api/auth/dev-login", new { email = "ana@example.org" });

        var checkout = await client.PostAsJsonAsync("/api/billing/checkout",
            new { priceId = "price_pro", successUrl = "https://app.example.org/ok", cancelUrl = "https://app.example.org/no" });
        using var session = JsonDocument.Parse(await checkout.Content.ReadAsStringAsync());
        using var subscription = JsonDocument.Parse(await client.GetStringAsync("/api/billing/subscription"));

        Assert.Equal(HttpStatusCode.OK, checkout.StatusCode);
        Assert.StartsWith("https://app.example.org/ok?", session.RootElement.GetProperty("data").GetProperty("sessionUrl").GetString());
        Assert.Equal("free", subscription.RootElement.GetProperty("data").GetProperty("tier").GetString());
        Assert.Equal("none", subscription.RootElement.GetProperty("data").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Fleet_registers_agents_takes_heartbeats_and_aggregates_summarises_and_queues_a_command()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        async Task<string> Register(string host, int listeners)
        {
            var r = await client.PostAsJsonAsync("/fleet/register",
                new { hostname = host, os = "linux", bridgeVersion = "1.0", listenerCount = listeners, apiKey = "k" });
            using var body = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            return body.RootElement.GetProperty("agentId").GetString()!;
        }

        var first = await Register("lab-1", 2);
        var second = await Register("lab-2", 3);
        var heartbeat = await client.PostAsJsonAsync("/fleet/heartbeat",
            new { agentId = first, version = "1.1", listenerCount = 4, status = 0, uptimeSeconds = 60 });
        var aggregate = await client.PostAsJsonAsync("/fleet/aggregate", new
        {
            agentId = second, date = "2026-12-12", messageCountsByType = new Dictionary<string, int> { ["ADT^A01"] = 5 },
            errorCountsByCategory = new Dictionary<string, int>(), alertCountsBySeverity = new Dictionary<string, int>(),
            listenerUptimePercentages = new Dictionary<string, double>()
        });
        using var summary = JsonDocument.Parse(await client.GetStringAsync("/fleet/summary"));
        var command = await client.PostAsJsonAsync($"/fleet/agents/{second}/commands", new { command = "restart", reason = "test" });
        var pending = await client.PostAsJsonAsync("/fleet/heartbeat",
            new { agentId = second, version = "1.0", listenerCount = 3, status = 0, uptimeSeconds = 90 });
        using var commandBody = JsonDocument.Parse(await command.Content.ReadAsStringAsync());
        using var pendingBody = JsonDocument.Parse(await pending.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, heartbeat.StatusCode);
        Assert.Equal(HttpStatusCode.OK, aggregate.StatusCode);
        Assert.Equal(2, summary.RootElement.GetProperty("totalAgents").GetInt32());
        Assert.Equal(7, summary.RootElement.GetProperty("totalInterfaces").GetInt32());
        Assert.Equal(100.0, summary.RootElement.GetProperty("overallHealthPercentage").GetDouble());
        Assert.Equal(commandBody.RootElement.GetProperty("commandId").GetString(),
            pendingBody.RootElement.GetProperty("pendingCommandIds")[0].GetString());
    }

    [Fact]
    public async Task Telemetry_event_needs_a_distinct_id_and_without_a_sink_events_are_dropped_and_vin_batches_not_forwarded()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var missing = await client.PostAsJsonAsync("/api/telemetry/event", new { @event = "describe_tool" });
        var accepted = await client.PostAsJsonAsync("/api/telemetry/event", new { @event = "describe_tool", distinctId = "d-1", userOptIn = true });
        var vin = await client.PostAsync("/api/telemetry/vin-batch", new ByteArrayContent(new byte[] { 1, 2, 3 }));
        using var eventBody = JsonDocument.Parse(await accepted.Content.ReadAsStringAsync());
        using var vinBody = JsonDocument.Parse(await vin.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        Assert.Equal("DroppedNoConsent", eventBody.RootElement.GetProperty("data").GetProperty("disposition").GetString());
        Assert.Equal(HttpStatusCode.OK, vin.StatusCode);
        Assert.Equal("NotConfigured", vinBody.RootElement.GetProperty("data").GetProperty("disposition").GetString());
    }

    [Fact]
    public async Task Mcp_tools_are_advertised_to_a_free_caller_and_tool_usage_without_consent_is_not_recorded()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        using var tools = JsonDocument.Parse(await client.GetStringAsync("/api/mcp/tools"));
        var recorded = await client.PostAsJsonAsync("/api/telemetry/tool-usage",
            new { sessionId = "s-1", toolName = "validate_message", kind = " Call ", outcome = "success" });
        var badKind = await client.PostAsJsonAsync("/api/telemetry/tool-usage",
            new { sessionId = "s-1", toolName = "validate_message", kind = "ping", outcome = "success" });
        using var usage = JsonDocument.Parse(await recorded.Content.ReadAsStringAsync());
        using var review = JsonDocument.Parse(await client.GetStringAsync("/api/telemetry/tool-usage/placement-review?sinceDays=7"));

        var names = tools.RootElement.GetProperty("data").GetProperty("tools").EnumerateArray().Select(t => t.GetString()).ToList();
        Assert.Equal("free", tools.RootElement.GetProperty("data").GetProperty("tier").GetString());
        Assert.Contains("validate_message", names);
        Assert.Equal(HttpStatusCode.BadRequest, badKind.StatusCode);
        Assert.Equal("consent_off", usage.RootElement.GetProperty("data").GetProperty("disposition").GetString());
        Assert.Equal(0, review.RootElement.GetProperty("data").GetProperty("totalSessions").GetInt32());
    }

    [Fact]
    public async Task Loft_admin_sso_audit_and_observability_routes_refuse_a_caller_who_has_not_signed_in()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        foreach (var path in new[] { "/api/loft/sso/providers", "/api/loft/admin/roles", "/api/loft/audit/",
                     $"/api/admin/observability/sla/{Guid.NewGuid()}" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(path)).StatusCode);
    }
}
