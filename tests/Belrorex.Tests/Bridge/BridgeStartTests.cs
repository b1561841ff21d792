using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Belrorex.Tests.Bridge;

/// <summary>The program's own probes (J1, J2) and the OpenAPI document (J7), through the started Bridge.</summary>
public class BridgeStartTests
{
    [Fact]
    public async Task Health_reports_healthy_with_the_loft_store_and_usage_kept_in_the_data_folder()
    {
        using var bridge = new BridgeFactory();
        var response = await bridge.CreateClient().GetAsync("/api/v1/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Belrorex.Bridge", response.Headers.GetValues("X-Belrorex-Bridge").Single());
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("healthy", body.RootElement.GetProperty("status").GetString());
        Assert.Equal("connected", body.RootElement.GetProperty("checks").GetProperty("loft_db").GetString());
        Assert.Equal(100, body.RootElement.GetProperty("usage").GetProperty("messageGenerated").GetProperty("cap").GetInt32());
        Assert.True(File.Exists(Path.Combine(bridge.DataPath, "usage.db")));
        Assert.True(File.Exists(Path.Combine(bridge.DataPath, "loft", "metrics.db")));
    }

    [Fact]
    public async Task The_program_started_with_urls_listens_reports_and_publishes_that_address()
    {
        var home = Directory.CreateTempSubdirectory("belrorex-start-").FullName;
        var url = $"http://127.0.0.1:{Loopback.FreePort()}";
        var bridgeDll = typeof(Belrorex.Bridge.Program).Assembly.Location;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(bridgeDll)! };
        foreach (var argument in new[] { bridgeDll, "--urls", url })
            start.ArgumentList.Add(argument);
        start.Environment["HOME"] = home;
        start.Environment["Belrorex__DataPath"] = Path.Combine(home, "data");
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Development";
        start.Environment.Remove("ASPNETCORE_URLS");
        using var bridge = Process.Start(start)!;
        bridge.BeginOutputReadLine();
        try
        {
            string? line;
            while ((line = await bridge.StandardError.ReadLineAsync()) is not null && !line.Contains(" started  grant="))
            {
            }

            var active = Path.Combine(home, ".belrorex", "bridge", "active.json");
            for (var attempt = 0; attempt < 100 && !File.Exists(active); attempt++)
                await Task.Delay(100);
            using var http = new HttpClient();

            Assert.Contains($"listen={url} ", line);
            Assert.Equal(url, JsonDocument.Parse(await File.ReadAllTextAsync(active)).RootElement.GetProperty("ApiBase").GetString());
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"{url}/api/v1/health")).StatusCode);
        }
        finally
        {
            bridge.Kill(entireProcessTree: true);
            await bridge.WaitForExitAsync();
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task Tenant_context_and_ping_tier_carry_the_signed_callers_claims_and_anonymous_callers_get_none()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        using var anonymous = JsonDocument.Parse(await client.GetStringAsync("/api/v1/tenant-context"));
        Assert.False(anonymous.RootElement.GetProperty("isAuthenticated").GetBoolean());
        Assert.False(anonymous.RootElement.TryGetProperty("orgId", out _));

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token());
        using var tenant = JsonDocument.Parse(await client.GetStringAsync("/api/v1/tenant-context"));
        using var ping = JsonDocument.Parse(await client.GetStringAsync("/api/v1/auth/ping-tier"));

        Assert.True(tenant.RootElement.GetProperty("isAuthenticated").GetBoolean());
        Assert.Equal("org-7", tenant.RootElement.GetProperty("orgId").GetString());
        Assert.Equal("user-42", tenant.RootElement.GetProperty("userId").GetString());
        Assert.Equal("ana@example.org", tenant.RootElement.GetProperty("email").GetString());
        Assert.Equal("free", tenant.RootElement.GetProperty("subscriptionTier").GetString());
        Assert.Equal("org-7", ping.RootElement.GetProperty("orgId").GetString());
        Assert.Equal("active", ping.RootElement.GetProperty("status").GetString());
    }

    [Fact]
    public async Task OpenApi_document_is_served_in_development_and_describes_the_api_routes()
    {
        using var bridge = new BridgeFactory();
        using var document = JsonDocument.Parse(await bridge.CreateClient().GetStringAsync("/swagger/bridge/swagger.json"));

        Assert.Equal("Belrorex Bridge API", document.RootElement.GetProperty("info").GetProperty("title").GetString());
        Assert.True(document.RootElement.GetProperty("paths").TryGetProperty("/api/v1/health", out _));
    }

    private static string Token() => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Subject = new ClaimsIdentity([new Claim("sub", "user-42"), new Claim("org_id", "org-7"), new Claim("email", "ana@example.org")]),
        Expires = DateTime.UtcNow.AddMinutes(5),
        SigningCredentials = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(BridgeFactory.JwtSecret)), SecurityAlgorithms.HmacSha256),
    });
}
