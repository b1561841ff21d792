using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belrorex.Tests.Bridge;
using Xunit;

namespace Belrorex.Tests.Hl7;

/// <summary>The HL7 message jobs (J3, J12-J19) through the started Bridge's /api routes.</summary>
public class Hl7JobTests : IClassFixture<BridgeFactory>
{
    private const string Admit =
        "MSH|^~\\&|APP|FAC|RCV|RFAC|20240101120000||ADT^A01|MSG001|P|2.5\r" +
        "EVN|A01|20240101120000\r" +
        "PID|1||12345^^^FAC^MR||DOE^JOHN||19800101|M|||1 MAIN ST^^TOWN^TX^75001\r" +
        "PV1|1|I|WARD1^101^A";

    private readonly HttpClient _client;

    public Hl7JobTests(BridgeFactory bridge) => _client = bridge.CreateClient();

    [Fact]
    public async Task Workflow_scenarios_are_listed_and_a_run_generates_one_message_per_step_of_its_type()
    {
        var scenarios = await Get("/api/v1/workflow/scenarios");
        var stay = scenarios.EnumerateArray().Single(s => s.GetProperty("name").GetString() == "Inpatient stay");

        var run = (await Post("/api/v1/workflow/run", new { scenario = "Inpatient stay" })).GetProperty("data");
        var steps = run.GetProperty("steps").EnumerateArray().ToList();

        Assert.Equal(stay.GetProperty("stepCount").GetInt32(), steps.Count);
        Assert.Equal("ADT^A01", steps[0].GetProperty("messageType").GetString());
        Assert.All(steps, s => Assert.Contains("|" + s.GetProperty("messageType").GetString() + "|",
            s.GetProperty("message").GetString()!.Split('\r')[0]));
        // One patient's story: the same identity and visit in every step.
        Assert.Single(steps.Select(s => Field(s, "PID", 3) + Field(s, "PID", 5)).Distinct());
        Assert.Single(steps.Select(s => Field(s, "PV1", 19)).OfType<string>().Distinct());
    }

    [Fact]
    public async Task Generate_with_one_segments_probability_keeps_the_defaults_of_the_others()
    {
        var messages = (await Post("/api/generate", new { messageType = "ORU^R01", seed = 7, count = 5, segmentProbabilities = new Dictionary<string, double> { ["NTE"] = 1.0 } }))
            .GetProperty("data").EnumerateArray().Select(m => m.GetString()!.Split('\r')).ToList();

        Assert.All(messages, segments => Assert.Contains(segments, s => s.StartsWith("NTE|")));
        Assert.All(messages, segments => Assert.Contains(segments, s => s.StartsWith("PID|")));
    }

    [Theory]
    [InlineData("ADT^A01", "PV1")]
    [InlineData("ORU^R01", "OBX")]
    public async Task Generate_returns_a_message_of_the_requested_type_and_echoes_the_seed(string messageType, string segment)
    {
        var response = await _client.PostAsJsonAsync("/api/generate", new { messageType, seed = 7, count = 2 });
        var messages = (await Data(response)).GetProperty("data").EnumerateArray().Select(m => m.GetString()!).ToList();

        Assert.Equal("7", response.Headers.GetValues("X-Belrorex-Effective-Seed").Single());
        Assert.Equal(2, messages.Count);
        Assert.All(messages, m =>
        {
            var segments = m.Split('\r');
            Assert.Equal(messageType, segments[0].Split('|')[8]);
            Assert.Contains(segments, s => s.StartsWith(segment + "|"));
        });
    }

    [Fact]
    public async Task Refine_is_refused_to_a_free_caller()
    {
        var refused = await Post("/api/refine", new { messageContent = Admit, prompt = "Make the patient female." },
            HttpStatusCode.PaymentRequired);

        Assert.Equal("SUBSCRIPTION_REQUIRED", refused.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Validate_passes_a_good_message_and_names_a_missing_required_field()
    {
        var good = (await Post("/api/validate", new { messageContent = Admit })).GetProperty("data");
        var bad = (await Post("/api/validate", new { messageContent = Admit.Replace("DOE^JOHN", ""), standard = "hl7" }))
            .GetProperty("data");

        Assert.True(good.GetProperty("isValid").GetBoolean());
        Assert.False(bad.GetProperty("isValid").GetBoolean());
        var issue = Assert.Single(bad.GetProperty("issues").EnumerateArray());
        Assert.Equal("PID.5", issue.GetProperty("location").GetString());
        Assert.Equal("Error", issue.GetProperty("severity").GetString());
        var unknown = await Post("/api/validate", new { messageContent = Admit, standard = "x12" }, HttpStatusCode.BadRequest);
        Assert.Equal("UNSUPPORTED_STANDARD", unknown.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Diff_reports_the_changed_field_with_both_values()
    {
        var diff = (await Post("/api/diff", new { leftMessage = Admit, rightMessage = Admit.Replace("DOE^JOHN", "ROE^JANE") }))
            .GetProperty("data");

        Assert.False(diff.GetProperty("areIdentical").GetBoolean());
        var change = Assert.Single(diff.GetProperty("differences").EnumerateArray());
        Assert.Equal("PID.5", change.GetProperty("location").GetString());
        Assert.Equal("Changed", change.GetProperty("changeType").GetString());
        Assert.Equal("DOE^JOHN", change.GetProperty("leftValue").GetString());
        Assert.Equal("ROE^JANE", change.GetProperty("rightValue").GetString());
    }

    [Fact]
    public async Task Deidentify_replaces_the_patients_identifiers_and_shifts_dates()
    {
        var result = (await Post("/api/deidentify", new { message = Admit, dateShift = "30d", salt = "s" })).GetProperty("data");
        var clean = result.GetProperty("deidentified").GetString()!;

        Assert.DoesNotContain("DOE", clean);
        Assert.DoesNotContain("12345", clean);
        Assert.DoesNotContain("1 MAIN ST", clean);
        Assert.Contains("EVN|A01|20240131120000", clean);
        Assert.True(result.GetProperty("fieldsModified").GetInt32() > 0);
    }

    [Fact]
    public async Task Clinical_checks_find_a_diagnosis_that_conflicts_with_the_patients_sex()
    {
        var message = Admit + "\rDG1|1|I10|O24.419^Gestational diabetes^I10";
        var findings = (await Post("/api/clinical-checks", new { message })).GetProperty("data").GetProperty("findings");

        var finding = Assert.Single(findings.EnumerateArray());
        Assert.Equal("F02", finding.GetProperty("faultClass").GetString());
        Assert.Contains("PID.8", finding.GetProperty("evidenceFields").EnumerateArray().Select(f => f.GetString()));
    }

    [Fact]
    public async Task Hl7_catalog_lists_message_types_and_the_fields_of_a_message_type()
    {
        var families = (await Get("/api/hl7/message-types")).GetProperty("families").EnumerateArray().ToList();
        var fields = await Get("/api/hl7/fields?messageType=ADT%5EA01&version=2.5");

        Assert.Contains("A01", families.Single(f => f.GetProperty("family").GetString() == "ADT")
            .GetProperty("triggerEvents").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("ADT_A01", fields.GetProperty("messageType").GetString());
        var pid = fields.GetProperty("segments").EnumerateArray().Single(s => s.GetProperty("code").GetString() == "PID");
        var name = pid.GetProperty("fields").EnumerateArray().Single(f => f.GetProperty("position").GetInt32() == 5);
        Assert.Equal("Patient Name", name.GetProperty("name").GetString());
    }

    [Fact]
    public async Task Lookups_answer_icd10_field_table_and_datatype_queries()
    {
        var icd = await Get("/api/lookup/icd10?q=gestational");
        var field = await Get("/api/lookup/field?segment=PID&position=5");
        var table = await Get("/api/lookup/table?id=0001");
        var datatype = await Get("/api/lookup/datatype?code=XPN");

        Assert.Contains("O24.419", icd.EnumerateArray().Select(d => d.GetProperty("code").GetString()));
        Assert.Equal("XPN", field.GetProperty("dataType").GetString());
        Assert.Equal("Administrative Sex", table.GetProperty("tableName").GetString());
        Assert.Contains("F", table.GetProperty("values").EnumerateArray().Select(v => v.GetProperty("code").GetString()));
        Assert.Equal("Family Name", datatype.GetProperty("components")[0].GetProperty("name").GetString());
    }

    private async Task<JsonElement> Data(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"{response.StatusCode}: {text}");
        using var body = JsonDocument.Parse(text);
        return body.RootElement.Clone();
    }

    private async Task<JsonElement> Post(string route, object request, HttpStatusCode status = HttpStatusCode.OK)
        => await Data(await _client.PostAsJsonAsync(route, request), status);

    private async Task<JsonElement> Get(string route) => (await Data(await _client.GetAsync(route))).GetProperty("data");

    /// <summary>A field of a step's message, or null when the segment is absent.</summary>
    private static string? Field(JsonElement step, string segment, int position) =>
        step.GetProperty("message").GetString()!.Split('\r').FirstOrDefault(s => s.StartsWith(segment + "|"))?.Split('|')[position];
}
