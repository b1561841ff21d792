using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Belrorex.Bridge;
using Belrorex.Bridge.Auth;
using Belrorex.Loft.Enterprise;
using Belrorex.Tests.Bridge;
using Belrorex.Tests.Flock;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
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

        var login = await client.PostAsJsonAsync("/api/auth/dev-login", new { email = "ana@example.org" });
        using var profile = JsonDocument.Parse(await client.GetStringAsync("/api/auth/profile"));
        var activate = await client.PostAsJsonAsync("/api/auth/activate", new { email = "ana@example.org", licenseKey = "NOT-A-REAL-KEY" });
        using var refusal = JsonDocument.Parse(await activate.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var data = profile.RootElement.GetProperty("data");
        Assert.True(data.GetProperty("isAuthenticated").GetBoolean());
        Assert.Equal("ana@example.org", data.GetProperty("profile").GetProperty("email").GetString());
        Assert.Equal("ana", data.GetProperty("profile").GetProperty("username").GetString());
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
        var client = bridge.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IApiKeyValidator>(
            new InMemoryApiKeyValidator(new() { ["k"] = new ApiKeyInfo("u-1", "org-1", "ops@example.org") })))).CreateClient();
        var unknownKey = await client.PostAsJsonAsync("/api/fleet/register",
            new { hostname = "lab-0", os = "linux", bridgeVersion = "1.0", listenerCount = 1, apiKey = "made-up" });

        async Task<string> Register(string host, int listeners)
        {
            var r = await client.PostAsJsonAsync("/api/fleet/register",
                new { hostname = host, os = "linux", bridgeVersion = "1.0", listenerCount = listeners, apiKey = "k" });
            using var body = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            return body.RootElement.GetProperty("agentId").GetString()!;
        }

        var first = await Register("lab-1", 2);
        var second = await Register("lab-2", 3);
        var heartbeat = await client.PostAsJsonAsync("/api/fleet/heartbeat",
            new { agentId = first, version = "1.1", listenerCount = 4, status = 0, uptimeSeconds = 60 });
        var aggregate = await client.PostAsJsonAsync("/api/fleet/aggregate", new
        {
            agentId = second, date = "2026-12-12", messageCountsByType = new Dictionary<string, int> { ["ADT^A01"] = 5 },
            errorCountsByCategory = new Dictionary<string, int>(), alertCountsBySeverity = new Dictionary<string, int>(),
            listenerUptimePercentages = new Dictionary<string, double>()
        });
        using var summary = JsonDocument.Parse(await client.GetStringAsync("/api/fleet/summary"));
        var command = await client.PostAsJsonAsync($"/api/fleet/agents/{second}/commands", new { command = "restart", reason = "test" });
        var pending = await client.PostAsJsonAsync("/api/fleet/heartbeat",
            new { agentId = second, version = "1.0", listenerCount = 3, status = 0, uptimeSeconds = 90 });
        using var commandBody = JsonDocument.Parse(await command.Content.ReadAsStringAsync());
        using var pendingBody = JsonDocument.Parse(await pending.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, unknownKey.StatusCode);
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

/// <summary>
/// SSO, RBAC, workspaces and SLA definitions, audit and observability routes (J11, J61-J63), signed in by bearer token
/// as an org admin, on the Bridge over the PostgreSQL of <c>BELROREX_TEST_POSTGRES</c> (in a schema of its own).
/// </summary>
[Collection(PostgresCollection.Name)]
public class PlatformEnterpriseJobTests
{
    [PostgresFact]
    public async Task Sso_providers_are_configured_per_type_and_deleted_by_type()
    {
        await using var org = await AdminBridge.StartAsync();

        var oidc = await org.Client.PostAsJsonAsync("/api/loft/sso/configure",
            new { providerType = "oidc", displayName = "Hospital IdP", clientId = "c", issuerUrl = "https://idp.example.org" });
        await org.Client.PostAsJsonAsync("/api/loft/sso/configure", new { providerType = "saml", displayName = "SAML IdP" });
        var deleted = await org.Client.DeleteAsync("/api/loft/sso/providers/oidc");
        using var left = JsonDocument.Parse(await org.Client.GetStringAsync("/api/loft/sso/providers"));

        Assert.Equal(HttpStatusCode.Created, oidc.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
        Assert.Equal("saml", Assert.Single(left.RootElement.EnumerateArray()).GetProperty("providerType").GetString());
    }

    [PostgresFact]
    public async Task Admin_assigns_a_role_creates_a_workspace_with_a_member_and_an_sla_and_the_member_is_no_admin()
    {
        await using var org = await AdminBridge.StartAsync();
        Guid member = Guid.NewGuid(), interfaceId = Guid.NewGuid();

        var role = await org.Client.PostAsJsonAsync("/api/loft/admin/roles", new { userId = member, role = "operator" });
        using var workspace = JsonDocument.Parse(await (await org.Client.PostAsJsonAsync("/api/loft/admin/workspaces",
            new { name = "Lab", description = "lab feeds" })).Content.ReadAsStringAsync());
        var workspaceId = workspace.RootElement.GetProperty("id").GetGuid();
        var added = await org.Client.PostAsJsonAsync($"/api/loft/admin/workspaces/{workspaceId}/members", new { userId = member });
        await org.Client.PostAsJsonAsync("/api/loft/admin/sla",
            new { interfaceId, uptimeTargetPercent = 99.5, maxErrorRatePercent = 2.0, minMessagesPerHour = 10, maxProcessingMs = 500 });
        using var roles = JsonDocument.Parse(await org.Client.GetStringAsync("/api/loft/admin/roles"));
        using var sla = JsonDocument.Parse(await org.Client.GetStringAsync($"/api/loft/admin/sla/{interfaceId}"));
        // The admin of another org neither reaches this org's workspace nor reads its SLA data.
        Guid otherOrg = Guid.NewGuid(), otherAdmin = Guid.NewGuid();
        using (var otherScope = org.Bridge.Services.CreateScope())
            await otherScope.ServiceProvider.GetRequiredService<IRbacService>().AssignRoleAsync(otherAdmin, otherOrg, LoftRole.Admin, null, otherAdmin);
        var foreignAdmin = org.Bridge.CreateClient();
        foreignAdmin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AdminBridge.Token(otherAdmin, otherOrg));
        Assert.Equal(HttpStatusCode.NotFound, (await foreignAdmin.PostAsJsonAsync($"/api/loft/admin/workspaces/{workspaceId}/members", new { userId = otherAdmin })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await foreignAdmin.GetAsync($"/api/loft/admin/sla/{interfaceId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await foreignAdmin.GetAsync($"/api/admin/observability/sla/{org.OrgId}")).StatusCode);
        using var scope = org.Bridge.Services.CreateScope();
        var stored = await scope.ServiceProvider.GetRequiredService<IEnterpriseRepository>().GetWorkspaceAsync(workspaceId);
        var asMember = org.Bridge.CreateClient();
        asMember.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AdminBridge.Token(member, org.OrgId));

        Assert.Equal(HttpStatusCode.Created, role.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, added.StatusCode);
        Assert.Contains(roles.RootElement.EnumerateArray(), r => r.GetProperty("userId").GetGuid() == member && r.GetProperty("role").GetString() == "Operator");
        Assert.Equal(member, Assert.Single(stored.Value!.MemberIds));
        Assert.Equal(500, sla.RootElement.GetProperty("maxProcessingMs").GetInt32());
        Assert.Equal(HttpStatusCode.Forbidden, (await asMember.GetAsync("/api/loft/admin/roles")).StatusCode);
    }

    [PostgresFact]
    public async Task Audit_log_records_the_admins_change_and_exports_it_as_csv()
    {
        await using var org = await AdminBridge.StartAsync();

        await (await org.Client.PostAsJsonAsync("/api/loft/admin/workspaces", new { name = "Audited" })).Content.ReadAsStringAsync();
        var member = org.Bridge.CreateClient();
        member.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AdminBridge.Token(Guid.NewGuid(), org.OrgId));
        Assert.Equal(HttpStatusCode.Forbidden, (await member.PostAsJsonAsync("/api/loft/admin/workspaces", new { name = "Refused" })).StatusCode);
        var revoked = Guid.NewGuid();
        await org.Client.DeleteAsync($"/api/loft/admin/roles/{revoked}");
        using var log = JsonDocument.Parse(await org.Client.GetStringAsync("/api/loft/audit/?resourceType=workspaces"));
        var csv = await org.Client.GetStringAsync("/api/loft/audit/export");

        var entries = log.RootElement.EnumerateArray().ToList();
        Assert.Equal(2, entries.Count);
        var entry = entries.Single(e => e.GetProperty("userId").GetGuid() == org.AdminId);
        Assert.Equal("POST /api/loft/admin/workspaces", entry.GetProperty("action").GetString());
        // The outcome is kept, so the member's refused request does not read as a success.
        Assert.Equal(201, entry.GetProperty("details").GetProperty("statusCode").GetInt32());
        Assert.Equal(403, entries.Single(e => e.GetProperty("userId").GetGuid() != org.AdminId).GetProperty("details").GetProperty("statusCode").GetInt32());
        Assert.StartsWith("Id,OrgId,UserId,Action,", csv);
        Assert.Contains($"{org.OrgId},{org.AdminId},POST /api/loft/admin/workspaces,workspaces,", csv);
        // An item path is filed under its collection, not under the id it ends in.
        Assert.Contains($"{org.AdminId},DELETE /api/loft/admin/roles/{revoked},roles,", csv);
    }

    [PostgresFact]
    public async Task Org_sla_overview_measures_each_interface_from_its_hourly_metrics_and_cost_guidance_answers()
    {
        await using var org = await AdminBridge.StartAsync();
        var interfaceId = Guid.NewGuid();
        using (var scope = org.Bridge.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISlaService>().CreateDefinitionAsync(new SlaDefinition
            {
                Id = Guid.NewGuid(), InterfaceId = interfaceId, OrgId = org.OrgId, UptimeTargetPercent = 99,
                MaxErrorRatePercent = 2, MinMessagesPerHour = 10, MaxProcessingMs = 500, CreatedBy = org.AdminId,
            });
        await using (var db = NpgsqlDataSource.Create(org.ConnectionString))
        {
            var insert = db.CreateCommand("INSERT INTO metrics_1h (interface_id, bucket, messages_total, messages_passed, messages_failed, avg_processing_ms) " +
                                          "VALUES (@i, '2026-12-10T10:00:00Z', 40, 38, 2, 120), (@i, '2026-12-10T11:00:00Z', 20, 20, 0, 80)");
            insert.Parameters.AddWithValue("i", interfaceId);
            await insert.ExecuteNonQueryAsync();
        }

        using var overview = JsonDocument.Parse(await org.Client.GetStringAsync(
            $"/api/admin/observability/sla/{org.OrgId}?from=2026-12-10T10:00:00Z&to=2026-12-10T12:00:00Z"));
        using var cost = JsonDocument.Parse(await org.Client.GetStringAsync("/api/admin/observability/metrics/cost"));

        var report = Assert.Single(overview.RootElement.GetProperty("interface_reports").EnumerateArray());
        Assert.Equal(100.0, report.GetProperty("actualUptimePercent").GetDouble());
        Assert.Equal(3.3333, report.GetProperty("actualErrorRatePercent").GetDouble());
        Assert.Equal(30.0, report.GetProperty("avgMessagesPerHour").GetDouble());
        Assert.Equal(1, overview.RootElement.GetProperty("violating_count").GetInt32());
        Assert.Equal("customer-managed", cost.RootElement.GetProperty("estimated_monthly").GetProperty("bridge_runtime").GetString());
    }

    /// <summary>The Bridge over a schema of its own, with a caller signed in as the admin of a new org.</summary>
    private sealed class AdminBridge : IAsyncDisposable
    {
        private readonly string _schema = "platform_" + Guid.NewGuid().ToString("N")[..8];
        private readonly BridgeFactory _factory = new();
        public Guid OrgId { get; } = Guid.NewGuid();
        public Guid AdminId { get; } = Guid.NewGuid();
        public string ConnectionString { get; private set; } = "";
        public WebApplicationFactory<Program> Bridge { get; private set; } = null!;
        public HttpClient Client { get; private set; } = null!;

        public static async Task<AdminBridge> StartAsync()
        {
            var org = new AdminBridge();
            var server = Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable)!;
            await using (var db = NpgsqlDataSource.Create(server))
                await db.CreateCommand($"CREATE SCHEMA {org._schema}").ExecuteNonQueryAsync();
            org.ConnectionString = new NpgsqlConnectionStringBuilder(server) { SearchPath = org._schema }.ConnectionString;
            org.Bridge = org._factory.WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:loft", org.ConnectionString));
            org.Client = org.Bridge.CreateClient();
            using (var scope = org.Bridge.Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<IRbacService>().AssignRoleAsync(org.AdminId, org.OrgId, LoftRole.Admin, null, org.AdminId);
            org.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(org.AdminId, org.OrgId));
            return org;
        }

        public static string Token(Guid user, Guid org) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity([new Claim("sub", user.ToString()), new Claim("org_id", org.ToString())]),
            Expires = DateTime.UtcNow.AddMinutes(5),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(BridgeFactory.JwtSecret)), SecurityAlgorithms.HmacSha256),
        });

        public async ValueTask DisposeAsync()
        {
            Bridge.Dispose();
            _factory.Dispose();
            NpgsqlConnection.ClearAllPools();
            await using var db = NpgsqlDataSource.Create(Environment.GetEnvironmentVariable(PostgresFactAttribute.Variable)!);
            await db.CreateCommand($"DROP SCHEMA {_schema} CASCADE").ExecuteNonQueryAsync();
        }
    }
}
