using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Belrorex.Core.Application.Services.Conformance.Readiness;
using Belrorex.Core.Domain.Conformance.Readiness;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Commissioning;
using Belrorex.Loft.Commissioning.Drift;
using Belrorex.Loft.Commissioning.Drift.Monitors;
using Belrorex.Loft.Commissioning.Health;
using Belrorex.Loft.Commissioning.Reachability;
using Belrorex.Tests.Bridge;
using Xunit;

namespace Belrorex.Tests.Commissioning;

/// <summary>
/// The commissioning rules, through the classes as AddLoftCommissioning and its companions join
/// them: a signed artifact is imported, then drift, health and reachability run against it; and
/// an acceptance hour is judged against its learned baseline.
/// </summary>
public sealed class CommissioningTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);
    private readonly string _root = Directory.CreateTempSubdirectory("loft-commission-tests").FullName;
    private readonly FileLoftCommissionStore _store;
    private readonly CommissionedAssertionAuthorizer _authorizer = new();
    private readonly CommissionCheckScheduler _scheduler;
    private readonly LoftCommissionService _commissions;

    public CommissioningTests()
    {
        _store = new FileLoftCommissionStore(Path.Combine(_root, "commissions"));
        _scheduler = new CommissionCheckScheduler(_authorizer);
        _commissions = new LoftCommissionService(
            _store, new CommissionedArtifactAcceptanceEvaluator(new CommissionedArtifactSigner()), _authorizer);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Drift_monitor_reports_a_moved_jwks_uri_as_breaking()
    {
        var commission = Import("https://fhir.example.org/r4", new CommissionedAssertion
        {
            AssertionId = "token-signing", Kind = "security", Description = "Tokens verify against the published keys",
            Severity = CommissionedAssertionSeverity.Critical, LastStatus = AssertionStatus.Passing,
        });
        var driftStore = new FileMetadataDriftStateStore(Path.Combine(_root, "drift"));
        IMetadataDriftMonitor[] monitors =
        [
            new EndpointPublicationDriftMonitor(), new CapabilityClaimsDriftMonitor(), new PackageContextDriftMonitor(),
            new SmartDiscoveryDriftMonitor(), new OidcDiscoveryDriftMonitor(), new IssuerAudienceScopeDriftMonitor(),
            new JwksRotationDriftMonitor(), new TransportPostureDriftMonitor(), new RedirectBehaviorDriftMonitor(),
            new CredentialExpiryDriftMonitor(),
        ];
        var probe = new PublishedOidc("https://auth.example.org/jwks");
        var drift = new LoftDriftService(_store, _scheduler, probe,
            new MetadataDriftEvaluator(monitors, _authorizer, driftStore, new DriftAlertThrottle()), driftStore);

        var first = await drift.RunAsync(commission.CommissionId, T0);
        probe.JwksUri = "https://keys.example.net/jwks";
        var second = await drift.RunAsync(commission.CommissionId, T0.AddMinutes(61));

        Assert.True(first.Value.Sweep!.BaselineEstablished);
        Assert.Empty(first.Value.Alerts);
        var alert = Assert.Single(second.Value.Alerts);
        Assert.Equal("LOFT_DRIFT_JWKS_URI_CHANGED", alert.Signal);
        Assert.Equal(MetadataDriftClassification.Breaking, alert.Classification);
        Assert.Equal(CommissionedAssertionSeverity.Critical, alert.Severity);
    }

    [Fact]
    public async Task Capability_claims_drift_does_not_claim_a_profile_assertion_it_never_compares()
    {
        var commission = Import("https://fhir.example.org/r4", new CommissionedAssertion
        {
            AssertionId = "patient-profile", Kind = "profile", Description = "Patient reads conform to the declared profile",
            Severity = CommissionedAssertionSeverity.Critical, LastStatus = AssertionStatus.Passing,
        });
        var driftStore = new FileMetadataDriftStateStore(Path.Combine(_root, "drift"));
        var drift = new LoftDriftService(_store, _scheduler, new PublishedOidc("https://auth.example.org/jwks"),
            new MetadataDriftEvaluator([new CapabilityClaimsDriftMonitor()], _authorizer, driftStore, new DriftAlertThrottle()), driftStore);

        await drift.RunAsync(commission.CommissionId, T0);
        var second = await drift.RunAsync(commission.CommissionId, T0.AddMinutes(61));

        var limit = Assert.Single(second.Value.Sweep!.Limits);
        Assert.Equal(("LOFT_DRIFT_FAMILY_NOT_COMMISSIONED", "capability-claims"), (limit.Code, limit.Family));
    }

    [Fact]
    public async Task Health_budget_opens_an_alert_on_the_second_failing_search()
    {
        using var server = new HttpListener();
        var port = Loopback.FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        });

        var commission = Import($"http://127.0.0.1:{port}/fhir", new CommissionedAssertion
        {
            AssertionId = "Patient-birthdate", Kind = "search", Description = "Patient search by birthdate",
            Severity = CommissionedAssertionSeverity.Warning, LastStatus = AssertionStatus.Passing,
        });
        using var http = new HttpClient();
        var runner = new CommissionHealthRunner(_authorizer, _scheduler,
            [new DataCoverageHealthProbe(new HttpFhirProbeTransport(http))], new ProbeSafetyGate(),
            new HealthBudgetEvaluator(), new InMemoryAssertionHealthStateStore(), new UnresolvedProbeCredentialResolver());

        var first = await runner.RunAsync(commission, T0);
        var second = await runner.RunAsync(first.NextCheckStateAfterRun, T0.AddMinutes(61));

        Assert.Equal(HealthObservationOutcome.Drifted, Assert.Single(first.Observations).Outcome);
        Assert.Empty(first.Alerts);
        var alert = Assert.Single(second.Alerts);
        Assert.Equal(HealthAlertKind.Opened, alert.Kind);
        Assert.Equal("LOFT_HEALTH_SEARCH_REGRESSION", alert.Code);
        Assert.Equal(2, alert.ConfirmingObservations);
    }

    [Fact]
    public async Task Reachability_sees_a_listener_answer_then_go_away()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var commission = Import("https://fhir.example.org/r4", new CommissionedAssertion
        {
            AssertionId = "inbound-adt", Kind = "interaction", Description = "ADT feed accepted",
            Severity = CommissionedAssertionSeverity.Material, LastStatus = AssertionStatus.Passing,
        });
        Assert.True(_commissions.DeclareDependency(commission.CommissionId, new LoftDependency
        {
            DependencyId = "engine-mllp", Kind = LoftDependencyKind.MllpListener, Target = $"127.0.0.1:{port}", DeclaredAtUtc = T0,
        }).IsSuccess);
        var state = new FileReachabilityStateStore(Path.Combine(_root, "reachability"));
        var guard = new DependencyTargetGuard();
        var reachability = new LoftReachabilityService(_store, _scheduler,
            new ReachabilityEvaluator(state, new DriftAlertThrottle(), guard), state,
            new UnresolvedDependencyCredentialReader(), [new MllpListenerProbe(new TcpConnectivity(), guard)],
            new DriftProbeRetryPolicy(maxAttempts: 1), guard);

        var up = await reachability.RunAsync(commission.CommissionId, T0);
        listener.Stop();
        var down = await reachability.RunAsync(commission.CommissionId, T0.AddMinutes(61));

        Assert.True(up.IsSuccess, up.IsFailure ? up.Error.Message : null);
        Assert.Empty(up.Value.Alerts);
        Assert.True(down.IsSuccess, down.IsFailure ? down.Error.Message : null);
        var alert = Assert.Single(down.Value.Alerts);
        Assert.Equal("LOFT_REACHABILITY_DEPENDENCY_UNREACHABLE", alert.Signal);
        Assert.Equal(DependencyReachability.Unreachable,
            Assert.Single(state.GetBaseline(commission.CommissionId).Value!.Observations).Reachability);
    }

    [Fact]
    public void Acceptance_flags_a_rejection_spike_above_the_learned_rate()
    {
        var key = new AcceptanceKey("adt-out", "lab", "HL7v2", "ADT^A01");
        var evaluated = new DateTime(2025, 3, 3, 12, 0, 0, DateTimeKind.Utc);
        var history = Enumerable.Range(1, 48)
            .Select(h => new AcceptanceHourlyBucket
            {
                Key = key, Hour = evaluated.AddHours(-h), Dispatched = 100, Accepted = 98 - h % 2, Rejected = 2 + h % 2,
            })
            .ToList();
        var baseline = new AcceptanceBaselineLearner().Learn(key, history, evaluated);

        var finding = new AcceptanceEvaluator().Evaluate(baseline,
            new AcceptanceHourlyBucket { Key = key, Hour = evaluated, Dispatched = 100, Accepted = 60, Rejected = 40 },
            evaluated, "AR-100");

        Assert.Equal(AcceptanceFindingKind.RejectionSpike, finding.Kind);
        Assert.True(finding.IsAlertable);
    }

    /// <summary>Signs and imports an open-endpoint artifact holding one in-scope assertion.</summary>
    private LoftCommission Import(string baseUrl, CommissionedAssertion assertion)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var artifact = new CommissionedArtifactSigner().Sign(new CommissionedAssertionSet
        {
            SchemaVersion = 1,
            SetId = "partner-a",
            IssuedAtUtc = T0.AddDays(-1),
            Endpoint = new CommissionedEndpointReference
            {
                EndpointId = "partner-a-fhir", Label = "Partner A", BaseUrl = baseUrl, Environment = "test",
            },
            Schedule = new CommissionedMonitoringSchedule { CheckIntervalMinutes = 60, MaxChecksPerDay = 24, RequestTimeoutSeconds = 5 },
            Applicability = [new CommissionedApplicability { PolicyId = "us-core", Decision = CommissionedApplicabilityDecision.InScope }],
            Assertions = [assertion],
            EvidenceAnchor = new CommissionedEvidenceAnchor { EnvelopeId = "env-1", Sha256 = new string('a', 64), CapturedAtUtc = T0.AddDays(-1) },
        }, "commissioner-1", Convert.ToBase64String(key.ExportPkcs8PrivateKey()));

        var imported = _commissions.Import(artifact.ToJson(), new LoftCommissionImportRequest
        {
            Owner = "Integration team",
            Contact = "integration@example.org",
            TrustedKeyId = "commissioner-1",
            TrustedPublicKeyBase64 = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            InstalledPackageLocks = [],
        }, T0.AddHours(-1));
        Assert.True(imported.IsSuccess, imported.IsFailure ? imported.Error.Message : null);
        return imported.Value;
    }

    /// <summary>The endpoint's published OpenID Connect discovery, as the drift sweep reads it.</summary>
    private sealed class PublishedOidc(string jwksUri) : IEndpointMetadataProbe
    {
        public string JwksUri { get; set; } = jwksUri;

        public Task<EndpointMetadataObservation> ObserveAsync(LoftCommission commission, DateTimeOffset nowUtc, CancellationToken cancellationToken = default) =>
            Task.FromResult(new EndpointMetadataObservation
            {
                CommissionId = commission.CommissionId,
                EndpointId = commission.Artifact.Endpoint.EndpointId,
                ObservedAtUtc = nowUtc,
                Publication = new EndpointPublicationObservation { Reachable = true, StatusCode = 200 },
                Oidc = new OidcDiscoveryObservation { Discovered = true, Issuer = "https://auth.example.org", JwksUri = JwksUri },
                Capability = new CapabilityClaimsObservation { FhirVersion = "4.0.1" },
            });
    }
}
