using System.Net;
using System.Text;
using Belrorex.Core.Application.Services.Conformance;
using Belrorex.Core.Application.Services.Conformance.Rendering;
using Belrorex.Core.Domain.Codes;
using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;
using Belrorex.Tests.Bridge;
using Xunit;

namespace Belrorex.Tests.Conform;

public class ConformRulesTests
{
    private const string PatientProfile = "http://hl7.org/fhir/us/core/StructureDefinition/us-core-patient";

    [Fact]
    public async Task Probe_reports_an_absent_required_element_as_an_error()
    {
        using var server = new FhirListener(new Dictionary<string, string>
        {
            ["/metadata"] = $$"""{"resourceType":"CapabilityStatement","status":"active","date":"2026-01-01","kind":"instance","fhirVersion":"4.0.1","format":["json"],"rest":[{"mode":"server","resource":[{"type":"Patient","supportedProfile":["{{PatientProfile}}"]}]}]}""",
            ["/Patient/p1"] = """{"resourceType":"Patient","id":"p1","identifier":[{"system":"urn:mrn","value":"1"}],"name":[{"family":"Doe"}]}""",
        });
        var igs = new FhirIGService();
        var service = new FhirConformanceService(igs, new ConformPackSelector(igs));

        var report = await service.ProbeAsync(new ConformanceRequest(server.BaseUrl, null, "Patient", "p1", PatientProfile));

        Assert.False(report.Passed);
        var error = Assert.Single(report.Findings, f => f.Severity == ConformanceFindingSeverity.Error);
        Assert.Equal("REQUIRED_ELEMENT_MISSING", error.Code);
        Assert.Equal("Patient.gender", error.Path);
    }

    [Fact]
    public void Scorecard_grades_A_from_90_percent_and_badge_claims_nothing_without_coverage()
    {
        Assert.Contains("Grade A (90%", HtmlScorecardRenderer.RenderEndpoint(Walk(passed: 9, failed: 1), []));
        Assert.Contains("Grade B (80%", HtmlScorecardRenderer.RenderEndpoint(Walk(passed: 8, failed: 2), []));

        var empty = Walk(passed: 0, failed: 0);
        var verdict = BadgeRenderer.ToVerdict(empty.Passed, empty.HasNoCoverage);
        Assert.Equal(BadgeVerdict.NoCoverage, verdict);
        Assert.Contains("no coverage", BadgeRenderer.RenderSvg(verdict, "conform", null));
    }

    [Fact]
    public void Applicability_decides_each_payer_type_and_leaves_a_missing_cell_undetermined()
    {
        var provider = new CmsApplicabilityMatrixProvider();
        var matrix = provider.GetMatrix(provider.AvailableVersions[^1]).Value;
        var withGap = matrix with
        {
            Cells = matrix.Cells.Where(c => !(c.Api == "patient-access" && c.PayerType == "ma")).ToArray(),
        };

        var compiled = new CmsApplicabilityMatrixCompiler().Compile(withGap);

        CmsApplicabilityDecision Decision(string api, string payer) =>
            compiled.Decisions.Single(d => d.ApiId == api && d.PayerTypeId == payer);
        Assert.Equal(CmsApplicability.Required, Decision("prior-authorization", "ma").Applicability);
        Assert.Equal(new DateOnly(2027, 1, 1), Decision("prior-authorization", "ma").ComplianceDate);
        Assert.Equal(CmsApplicability.NotApplicable, Decision("prior-authorization-timeframes", "qhp-ffe").Applicability);
        Assert.Equal(CmsApplicability.Undetermined, Decision("patient-access", "ma").Applicability);
        Assert.Contains(compiled.Warnings, w => w.Contains("patient-access × ma"));
    }

    private static EndpointConformanceReport Walk(int passed, int failed) => new()
    {
        Endpoint = "http://127.0.0.1:1",
        Reports =
        [
            .. Enumerable.Range(0, passed).Select(_ => new ConformanceReport { Endpoint = "e", ResourceType = "Patient" }),
            .. Enumerable.Range(0, failed).Select(_ => new ConformanceReport
            {
                Endpoint = "e",
                ResourceType = "Patient",
                Findings = [new ConformanceFinding(ConformanceFindingSeverity.Error, "REQUIRED_ELEMENT_MISSING", "absent")],
            }),
        ],
    };

    /// <summary>A FHIR endpoint on 127.0.0.1 that answers fixed JSON bodies by path.</summary>
    internal sealed class FhirListener : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FhirListener(IReadOnlyDictionary<string, string> bodies)
        {
            BaseUrl = $"http://127.0.0.1:{Loopback.FreePort()}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    var found = bodies.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                    var bytes = Encoding.UTF8.GetBytes(found ? body! : """{"resourceType":"OperationOutcome","issue":[{"severity":"error","code":"not-found"}]}""");
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.ContentType = "application/fhir+json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }

        public void Dispose() => _listener.Close();
    }
}
