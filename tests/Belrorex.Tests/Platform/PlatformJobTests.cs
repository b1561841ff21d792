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
}
