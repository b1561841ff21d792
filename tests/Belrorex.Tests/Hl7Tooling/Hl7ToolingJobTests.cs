using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrorex.Tests.Bridge;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Belrorex.Tests.Hl7Tooling;

/// <summary>The HL7 tooling routes (J20-J29) through the started Bridge.</summary>
public class Hl7ToolingJobTests
{
    private static readonly object Manifest = new
    {
        standard = "hl7", messageType = "ADT^A01", count = 3, rootSeed = 7,
        asOf = "2024-05-01T12:00:00Z", hl7Version = "2.5.1",
    };

    [Fact]
    public async Task Catalog_lists_filters_counts_and_generates_from_a_scenario()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var admissions = await Data(client, "/api/catalog?category=Admissions");
        Assert.All(admissions.EnumerateArray(), s => Assert.Equal("Admissions", s.GetProperty("category").GetString()));
        var categories = await Data(client, "/api/catalog/categories");
        Assert.Equal(admissions.GetArrayLength(),
            categories.EnumerateArray().Single(c => c.GetProperty("name").GetString() == "Admissions").GetProperty("count").GetInt32());
        var tags = await Data(client, "/api/catalog/tags");
        var searched = await Data(client, "/api/catalog/search?q=neonatal");
        Assert.Equal(tags.EnumerateArray().Single(t => t.GetProperty("name").GetString() == "neonatal").GetProperty("count").GetInt32(),
            searched.GetArrayLength());

        var id = admissions[0].GetProperty("id").GetString();
        Assert.Equal("ADT^A01", (await Data(client, $"/api/catalog/{id}")).GetProperty("messageType").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/catalog/no-such-scenario")).StatusCode);

        var generated = await DataOf(await client.PostAsJsonAsync("/api/catalog/generate", new { scenarioIds = new[] { id }, count = 2 }));
        var messages = generated.GetProperty("results")[0].GetProperty("messages");
        Assert.Equal(2, messages.GetArrayLength());
        Assert.All(messages.EnumerateArray(), m => Assert.Contains("|ADT^A01|", m.GetString()));
    }

    [Fact]
    public async Task Artifact_search_finds_a_data_package_by_name_with_its_install_command()
    {
        using var bridge = new BridgeFactory();
        using var body = JsonDocument.Parse(await bridge.CreateClient().GetStringAsync("/api/artifacts/search?query=icd10&kind=data-package"));

        var item = Assert.Single(body.RootElement.GetProperty("items").EnumerateArray());
        Assert.Equal("icd10-cm", item.GetProperty("name").GetString());
        Assert.Equal("belrorex data install icd10-cm", item.GetProperty("installCommand").GetString());
        Assert.Equal(1, body.RootElement.GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Vendor_profiles_list_and_detail_carry_the_profiles_quirks_and_unknown_ones_are_404()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var first = (await Data(client, "/api/vendor-profiles"))[0];
        var vendor = first.GetProperty("vendor").GetString();
        var iface = first.GetProperty("interfaceName").GetString();
        var detail = await Data(client, $"/api/vendor-profiles/{vendor}/{iface}");

        Assert.Equal(first.GetProperty("key").GetString(), detail.GetProperty("key").GetString());
        Assert.Equal("MSH", detail.GetProperty("segmentOrder")[0].GetString());
        Assert.NotEqual(0, detail.GetProperty("quirks").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/vendor-profiles/nobody/none")).StatusCode);
    }

    [Fact]
    public async Task Config_analyze_reports_the_field_patterns_seen_in_the_samples_and_refuses_blank_input()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        const string sample = "MSH|^~\\&|ACMEADT|HOSP|RCV|FAC|20240101||ADT^A01|1|P|2.4\rPID|1||123^^^H^MR||DOE^JOHN||19800101|M\rPV1|1|I";

        var analyzed = await DataOf(await client.PostAsJsonAsync("/api/config/analyze", new { messages = new[] { sample, sample.Replace("DOE", "ROE") } }));
        var msh3 = analyzed.GetProperty("patterns").EnumerateArray().Single(p => p.GetProperty("field").GetString() == "MSH.3");
        Assert.Equal("ACMEADT", msh3.GetProperty("example").GetString());
        Assert.StartsWith("Analyzed 2 sample message(s)", analyzed.GetProperty("summary").GetString());

        var blank = await client.PostAsJsonAsync("/api/config/analyze", new { messages = new[] { " " } });
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
    }

    [Fact]
    public async Task Capabilities_filtered_by_version_list_only_that_versions_cells()
    {
        using var bridge = new BridgeFactory();
        var report = await Data(bridge.CreateClient(), "/api/capabilities?standard=hl7&version=2.5.1");

        var cells = report.GetProperty("cells").EnumerateArray().ToList();
        Assert.Contains(cells, c => c.GetProperty("messageType").GetString() == "ADT^A01");
        Assert.All(cells, c => Assert.Equal("2.5.1", c.GetProperty("version").GetString()));
    }

    [Fact]
    public async Task Lock_session_values_pinned_over_http_appear_in_generated_messages()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        Assert.True((await client.PostAsJsonAsync("/api/lock-sessions", new { name = "ward", scope = "Patient" })).IsSuccessStatusCode);
        Assert.True((await client.PutAsJsonAsync("/api/lock-sessions/ward/values/PID.5.1", new { value = "PINNED" })).IsSuccessStatusCode);
        Assert.True((await client.PutAsJsonAsync("/api/lock-sessions/ward/values/PID.7", new { value = "19700101" })).IsSuccessStatusCode);
        var session = await Data(client, "/api/lock-sessions/ward");
        Assert.Equal("19700101", session.GetProperty("lockedValues").GetProperty("PID.7").GetString());

        var generated = await DataOf(await client.PostAsJsonAsync("/api/generate",
            new { messageType = "ADT^A01", count = 2, seed = 3, lockSessionName = "ward" }));
        Assert.Equal(2, generated.GetArrayLength());
        Assert.All(generated.EnumerateArray(), m =>
        {
            var pid = m.GetString()!.Split('\r').Single(s => s.StartsWith("PID|")).Split('|');
            Assert.StartsWith("PINNED^", pid[5]);
            Assert.Equal("19700101", pid[7]);
        });
    }

    [Fact]
    public async Task Recipe_exported_from_a_manifest_shows_verifies_installs_and_an_altered_copy_is_refused()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var exported = await Json(await client.PostAsJsonAsync("/api/recipe/export", new { manifest = Manifest, title = "ward" }));
        var link = exported["link"]!.GetValue<string>();
        var shown = await Json(await client.PostAsJsonAsync("/api/recipe/show", new { artifact = link }));
        Assert.Equal(3, shown["generationConfig"]!["count"]!.GetValue<int>());
        Assert.True(shown["wouldInstall"]!.GetValue<bool>());
        Assert.True((await Json(await client.PostAsJsonAsync("/api/recipe/verify", new { artifact = link })))["verified"]!.GetValue<bool>());

        var installed = await Json(await client.PostAsJsonAsync("/api/recipe/install", new { artifact = link, name = "ward" }));
        Assert.Equal(3, JsonNode.Parse(File.ReadAllText(installed["installedPath"]!.GetValue<string>()))!["count"]!.GetValue<int>());

        var altered = exported["envelope"]!;
        altered["payload"]!["count"] = 9;
        var verified = await Json(await client.PostAsJsonAsync("/api/recipe/verify", new { artifact = altered.ToJsonString() }));
        Assert.False(verified["verified"]!.GetValue<bool>());
        var refused = await client.PostAsJsonAsync("/api/recipe/install", new { artifact = altered.ToJsonString(), name = "altered" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task Shared_run_replays_to_its_hash_and_verify_fails_on_an_altered_hash()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var shared = await Json(await client.PostAsJsonAsync("/api/run/share", new { manifest = Manifest }));
        var link = shared["link"]!.GetValue<string>();
        var replayed = await Json(await client.PostAsJsonAsync("/api/run/replay", new { artifact = link }));
        Assert.Equal(3, replayed["messages"]!.AsArray().Count);
        Assert.True(replayed["hashMatched"]!.GetValue<bool>());
        Assert.Equal(shared["runId"]!.GetValue<string>(), replayed["runId"]!.GetValue<string>());
        Assert.True((await Json(await client.PostAsJsonAsync("/api/run/verify", new { artifact = link })))["verified"]!.GetValue<bool>());

        var altered = shared["envelope"]!;
        altered["verification"]!["outputHash"] = new string('0', 64);
        var verified = await Json(await client.PostAsJsonAsync("/api/run/verify", new { artifact = altered.ToJsonString() }));
        Assert.False(verified["verified"]!.GetValue<bool>());

        altered["verification"] = null;
        var unverifiable = await client.PostAsJsonAsync("/api/run/verify", new { artifact = altered.ToJsonString() });
        Assert.Equal(HttpStatusCode.BadRequest, unverifiable.StatusCode);
        Assert.Contains("no verification block", await unverifiable.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Data_package_installs_with_its_record_count_then_removes_and_a_licensed_one_needs_acceptance()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        Assert.NotEqual(0, (await Data(client, "/api/data/bundles")).GetArrayLength());
        Assert.Contains((await Data(client, "/api/data/list")).EnumerateArray(), p => p.GetProperty("name").GetString() == "icd10-cm");
        var refused = await client.PostAsJsonAsync("/api/data/install", new { packageName = "hl7-v2-tables" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        Assert.True((await client.PostAsJsonAsync("/api/data/install", new { packageName = "icd10-cm", acceptLicense = true })).IsSuccessStatusCode);
        var status = Assert.Single((await Data(client, "/api/data/status")).EnumerateArray());
        Assert.Equal("icd10-cm", status.GetProperty("name").GetString());
        Assert.True(status.GetProperty("installed").GetBoolean());

        Assert.True((await client.PostAsJsonAsync("/api/data/remove", new { packageName = "icd10-cm" })).IsSuccessStatusCode);
        Assert.Equal(0, (await Data(client, "/api/data/status")).GetArrayLength());
    }

    [Fact]
    public async Task Scope_keeps_the_signed_callers_facility_and_product_and_refuses_anonymous_callers()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/scope/me")).StatusCode);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token());
        Assert.True((await client.PostAsJsonAsync("/api/scope/default-facility", new { facilityId = "fac-1" })).IsSuccessStatusCode);
        Assert.True((await client.PostAsJsonAsync("/api/scope/last-product", new { product = "flock" })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/scope/last-product", new { product = "Post" })).StatusCode);

        var me = await Data(client, "/api/scope/me");
        Assert.Equal("user-42", me.GetProperty("userId").GetString());
        Assert.Equal("fac-1", me.GetProperty("defaultFacilityId").GetString());
        Assert.Equal("flock", me.GetProperty("lastProduct").GetString());
    }

    private static async Task<JsonElement> Data(HttpClient client, string url) => await DataOf(await client.GetAsync(url));

    private static async Task<JsonElement> DataOf(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.True(body.RootElement.GetProperty("success").GetBoolean());
        return body.RootElement.GetProperty("data").Clone();
    }

    private static async Task<JsonNode> Json(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    private static string Token() => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Subject = new ClaimsIdentity([new Claim("sub", "user-42"), new Claim("org_id", "org-7"), new Claim("email", "ana@example.org")]),
        Expires = DateTime.UtcNow.AddMinutes(5),
        SigningCredentials = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(BridgeFactory.JwtSecret)), SecurityAlgorithms.HmacSha256),
    });
}
