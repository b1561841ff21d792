using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorex.Tests.Bridge;
using Xunit;

namespace Belrorex.Tests.Conform;

/// <summary>The conform routes (J30-J33) through the started Bridge, against an in-test FHIR endpoint.</summary>
public class ConformJobTests
{
    private const string PatientProfile = "http://hl7.org/fhir/us/core/StructureDefinition/us-core-patient";

    [Fact]
    public async Task Probe_walk_and_the_reports_grade_the_endpoint_and_an_endpoint_that_does_not_answer_fails_the_probe()
    {
        const string noGender = """{"resourceType":"Patient","id":"p1","identifier":[{"system":"urn:mrn","value":"1"}],"name":[{"family":"Doe"}]}""";
        const string female = """{"resourceType":"Patient","id":"p2","identifier":[{"system":"urn:mrn","value":"2"}],"name":[{"family":"Roe"}],"gender":"female"}""";
        using var fhir = new ConformRulesTests.FhirListener(new Dictionary<string, string>
        {
            ["/metadata"] = $$"""{"resourceType":"CapabilityStatement","status":"active","date":"2026-01-01","kind":"instance","fhirVersion":"4.0.1","format":["json"],"rest":[{"mode":"server","resource":[{"type":"Patient","supportedProfile":["{{PatientProfile}}"]}]}]}""",
            ["/Patient/p1"] = noGender,
            ["/Patient"] = $$"""{"resourceType":"Bundle","type":"searchset","entry":[{"resource":{{noGender}}},{"resource":{{female}}}]}""",
        });
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var probe = await Data(await client.PostAsJsonAsync("/api/conform/probe",
            new { endpoint = fhir.BaseUrl, resourceType = "Patient", resourceId = "p1", profile = PatientProfile }));
        Assert.Contains(probe.GetProperty("findings").EnumerateArray(),
            f => f.GetProperty("code").GetString() == "REQUIRED_ELEMENT_MISSING" && f.GetProperty("path").GetString() == "Patient.gender");

        var dead = await Data(await client.PostAsJsonAsync("/api/conform/probe",
            new { endpoint = "http://127.0.0.1:1", resourceType = "Patient", resourceId = "p1", profile = PatientProfile }));
        Assert.False(dead.GetProperty("passed").GetBoolean());
        Assert.Equal("ENDPOINT_METADATA_UNREADABLE", dead.GetProperty("findings")[0].GetProperty("code").GetString());

        var metadata = await Data(await client.GetAsync($"/api/conform/metadata?endpoint={fhir.BaseUrl}"));
        Assert.Equal(PatientProfile, metadata.GetProperty("declaredEntries")[0].GetProperty("declaredProfile").GetString());

        var walk = await Data(await client.PostAsJsonAsync("/api/conform/walk", new { endpoint = fhir.BaseUrl, sampleSize = 2 }));
        Assert.Equal(["p1", "p2"], walk.GetProperty("reports").EnumerateArray().Select(r => r.GetProperty("resourceId").GetString()));
        Assert.False(walk.GetProperty("passed").GetBoolean());

        var stream = await client.PostAsJsonAsync("/api/conform/walk-stream", new { endpoint = fhir.BaseUrl, sampleSize = 2 });
        var frames = (await stream.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal(["report", "report", "summary"], frames.Select(f => f.GetProperty("type").GetString()));
        Assert.Equal(1, frames[2].GetProperty("summary").GetProperty("resourcesFailed").GetInt32());

        var scorecard = await Data(await client.PostAsJsonAsync("/api/conform/scorecard", walk));
        Assert.Contains("Grade F", scorecard.GetString());
        var badge = await Data(await client.PostAsJsonAsync("/api/conform/badge", walk));
        Assert.Contains("US Core 6.1.0: fail", badge.GetString());

        var igs = await Data(await client.GetAsync("/api/conform/igs"));
        Assert.Contains(igs.EnumerateArray(), ig => ig.GetProperty("key").GetString() == "us-core" && ig.GetProperty("installed").GetBoolean());
        var packs = await Data(await client.GetAsync("/api/conform/packs"));
        Assert.Contains(packs.EnumerateArray(), p => p.GetProperty("suiteId").GetString() == "plan-net-directory");
    }

    [Fact]
    public async Task Applicability_compiles_the_newest_carried_version_and_an_unknown_version_is_not_found()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();

        var versions = await Data(await client.GetAsync("/api/conform/applicability/versions"));
        var newest = versions[versions.GetArrayLength() - 1].GetString();
        var compiled = await Data(await client.GetAsync("/api/conform/applicability"));
        var unknown = await client.GetAsync("/api/conform/applicability?version=1999-01");

        Assert.Equal(newest, compiled.GetProperty("version").GetString());
        var decision = compiled.GetProperty("decisions").EnumerateArray().Single(d =>
            d.GetProperty("apiId").GetString() == "prior-authorization" && d.GetProperty("payerTypeId").GetString() == "ma");
        Assert.Equal("Required", decision.GetProperty("applicability").GetString());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Project_run_opened_and_closed_is_counted_in_the_export()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var project = await Data(await client.PostAsJsonAsync("/api/conform/projects", new { name = "  Alpha  " }));
        var id = project.GetProperty("projectId").GetString();
        Assert.Equal("Alpha", project.GetProperty("name").GetString());
        await Data(await client.PutAsJsonAsync($"/api/conform/projects/{id}", new
        {
            projectId = id, name = "Alpha", createdAtUtc = project.GetProperty("createdAtUtc").GetDateTimeOffset(),
            updatedAtUtc = DateTimeOffset.UtcNow, endpoints = new[] { new { endpointId = "e1", baseUrl = "http://127.0.0.1:1" } },
        }));

        var run = await Data(await client.PostAsJsonAsync($"/api/conform/projects/{id}/runs",
            new { endpointId = "e1", readinessPackRef = "us-core-patient-access@2.0.0", artifactContextRef = "ctx" }));
        Assert.Equal("Running", run.GetProperty("state").GetString());
        var closed = await Data(await client.PostAsJsonAsync(
            $"/api/conform/projects/{id}/runs/{run.GetProperty("runId").GetString()}/close", new { state = "Failed" }));
        Assert.Equal("Failed", closed.GetProperty("state").GetString());

        var export = await Data(await client.GetAsync($"/api/conform/projects/{id}/export"));
        Assert.Equal(1, export.GetProperty("runStates").GetProperty("Failed").GetInt32());
        Assert.Equal(64, export.GetProperty("projectSha256").GetString()!.Length);
    }

    [Fact]
    public async Task Handoff_import_adds_new_base_urls_once_skips_repeats_and_cannot_be_claimed_twice()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var project = await Data(await client.PostAsJsonAsync("/api/conform/projects", new { name = "Target" }));
        var handoff = await Data(await client.PostAsJsonAsync("/api/conform/handoff", new
        {
            sourceApp = "desk",
            endpoints = new object[]
            {
                new { baseUrl = "http://127.0.0.1:1", name = "stub", runs = new[] { new { runId = "r0", endpointId = "x", readinessPackRef = "p", artifactContextRef = "a", startedAtUtc = DateTimeOffset.UtcNow, state = "Passed" } } },
                new { baseUrl = "http://127.0.0.1:1/" },
            },
        }));
        var importUrl = $"/api/conform/handoff/{handoff.GetProperty("handoffId").GetString()}/import";
        var target = new { projectId = project.GetProperty("projectId").GetString() };

        var imported = await Data(await client.PostAsJsonAsync(importUrl, target));
        var again = await client.PostAsJsonAsync(importUrl, target);

        var endpoint = imported.GetProperty("project").GetProperty("endpoints").EnumerateArray().Single();
        Assert.Equal("http://127.0.0.1:1", endpoint.GetProperty("baseUrl").GetString());
        Assert.Equal(["http://127.0.0.1:1/"], imported.GetProperty("skippedBaseUrls").EnumerateArray().Select(u => u.GetString()));
        Assert.Equal(1, imported.GetProperty("runsNotImported").GetInt32());
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task Handoff_whose_import_fails_stays_pending_and_can_be_tried_again()
    {
        using var bridge = new BridgeFactory();
        var client = bridge.CreateClient();
        var project = await Data(await client.PostAsJsonAsync("/api/conform/projects", new { name = "Target" }));
        var folder = Directory.CreateDirectory(Path.Combine(bridge.DataPath, "conform", "handoffs")).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "h1.conform-handoff.json"),
            """{"schemaVersion":1,"handoff":{"handoffId":"h1","sourceApp":"desk","createdAtUtc":"2026-01-01T00:00:00Z","endpoints":[{"baseUrl":"not a url","runs":[]}],"omissions":[]}}""");
        var target = new { projectId = project.GetProperty("projectId").GetString() };

        var first = await client.PostAsJsonAsync("/api/conform/handoff/h1/import", target);
        var pending = await Data(await client.GetAsync("/api/conform/handoff"));
        var again = await client.PostAsJsonAsync("/api/conform/handoff/h1/import", target);

        Assert.Equal(HttpStatusCode.UnprocessableEntity, first.StatusCode);
        Assert.Equal("h1", pending.EnumerateArray().Single().GetProperty("handoffId").GetString());
        Assert.Equal(HttpStatusCode.UnprocessableEntity, again.StatusCode);
    }

    private static async Task<JsonElement> Data(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
    }
}
