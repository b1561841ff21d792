using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Conformance;
using Hl7.Fhir.Model;
using Hl7.Fhir.Rest;

namespace Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;

/// <summary>
/// Probes FHIR R4 endpoints with the FHIR client: reads <c>/metadata</c> and resources and checks
/// them against the installed IG profiles and the rules of the packs in effect.
/// </summary>
public sealed class FhirConformanceService : IConformanceService
{
    /// <summary>How many instances a walk reads per entry to find ones that claim the profile.</summary>
    private const int SearchPageSize = 50;

    private static readonly HttpMessageHandler SharedHandler = new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    private readonly IFhirIGService _igs;
    private readonly IConformPackSelector _packs;
    private readonly HttpMessageHandler _handler;

    /// <summary>Creates the service.</summary>
    /// <param name="igs">The installed IGs.</param>
    /// <param name="packs">The shipped packs (their required profiles join a walk's rules).</param>
    /// <param name="handler">The HTTP handler to send requests through; null for the shared one.</param>
    public FhirConformanceService(IFhirIGService igs, IConformPackSelector packs, HttpMessageHandler? handler = null)
    {
        _igs = igs;
        _packs = packs;
        _handler = handler ?? SharedHandler;
    }

    /// <inheritdoc />
    public async Task<ConformanceReport> ProbeAsync(ConformanceRequest request, CancellationToken cancellationToken = default)
    {
        var findings = new List<ConformanceFinding>();
        var profile = _igs.FindProfile(request.Profile);
        using var session = Open(request.Endpoint, request.BearerToken);

        var capability = await ReadCapabilityAsync(session, cancellationToken);
        if (capability.IsFailure)
        {
            findings.Add(ErrorFinding("ENDPOINT_METADATA_UNREADABLE", capability.Error.Message));
            return NewReport(request.Endpoint, request.ResourceType, request.ResourceId, request.Profile, profile, findings);
        }

        var declared = ToEntries(capability.Value).Where(e => e.ResourceType == request.ResourceType).ToArray();
        if (declared.Length == 0)
        {
            findings.Add(new ConformanceFinding(ConformanceFindingSeverity.Warning, "RESOURCE_TYPE_NOT_DECLARED",
                $"The CapabilityStatement declares no {request.ResourceType} support."));
        }
        else if (profile is not null && !declared.Any(e => FhirIgProfile.Canonical(e.DeclaredProfile) == profile.Url))
        {
            findings.Add(new ConformanceFinding(ConformanceFindingSeverity.Warning, "PROFILE_NOT_DECLARED",
                $"The CapabilityStatement does not declare {profile.Url} for {request.ResourceType}."));
        }

        if (profile is null)
        {
            findings.Add(ErrorFinding("PROFILE_UNKNOWN", $"No installed IG holds the profile {request.Profile}."));
        }

        var read = await ReadResourceAsync(session, $"{request.ResourceType}/{request.ResourceId}", cancellationToken);
        if (read.IsFailure)
        {
            findings.Add(ErrorFinding(read.Error.Code, read.Error.Message));
        }
        else if (profile is not null)
        {
            findings.AddRange(FhirProfileChecker.Check(read.Value, profile));
        }

        return NewReport(request.Endpoint, request.ResourceType, request.ResourceId, request.Profile, profile, findings);
    }

    /// <inheritdoc />
    public async Task<EndpointConformanceReport> ProbeEndpointAsync(
        EndpointProbeRequest request,
        WalkOptions options,
        CancellationToken cancellationToken = default)
    {
        var reports = new List<ConformanceReport>();
        ConformanceWalkEvent.Summary? summary = null;

        await foreach (var step in ProbeEndpointStreamAsync(request, options, cancellationToken))
        {
            switch (step)
            {
                case ConformanceWalkEvent.Report report:
                    reports.Add(report.Value);
                    break;
                case ConformanceWalkEvent.Summary last:
                    summary = last;
                    break;
            }
        }

        return new EndpointConformanceReport
        {
            Endpoint = request.Endpoint,
            Ig = request.IgKey ?? _igs.DefaultIGKey,
            Declared = summary?.Declared ?? 0,
            Attempted = summary?.Attempted ?? 0,
            Reports = reports,
            SkippedResourceTypes = summary?.SkippedResourceTypes ?? [],
            Findings = summary?.Findings ?? [],
            Census = summary?.Census ?? [],
            MustSupportEvidence = summary?.MustSupportEvidence ?? [],
            NonMatchEntries = summary?.NonMatchEntries ?? [],
        };
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ConformanceWalkEvent> ProbeEndpointStreamAsync(
        EndpointProbeRequest request,
        WalkOptions options,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var findings = new List<ConformanceFinding>();
        var skipped = new List<string>();
        var census = new List<ResourceCensus>();
        var evidence = new List<MustSupportElementEvidence>();
        var nonMatch = new List<NonMatchEntryTally>();
        int declared = 0, attempted = 0, totalErrors = 0, totalWarnings = 0, passed = 0, failed = 0;

        var igKey = request.IgKey ?? _igs.DefaultIGKey;
        var ig = _igs.GetIG(igKey);
        using var session = Open(request.Endpoint, request.BearerToken);

        if (ig is null)
        {
            findings.Add(ErrorFinding("IG_NOT_INSTALLED", $"The IG '{igKey}' is not installed, so nothing can be checked against it."));
        }
        else
        {
            var capability = await ReadCapabilityAsync(session, cancellationToken);
            if (capability.IsFailure)
            {
                findings.Add(ErrorFinding("ENDPOINT_METADATA_UNREADABLE", capability.Error.Message));
            }
            else
            {
                var inScope = ToEntries(capability.Value)
                    .Where(e => InScope(request, e.ResourceType))
                    .ToList();
                declared = inScope.Count;

                // The IG's required profiles and those of every pack in effect for it must be declared.
                foreach (var url in await RequiredProfilesAsync(ig, cancellationToken))
                {
                    var required = ig.FindProfile(url);
                    if (required is not null
                        && InScope(request, required.ResourceType)
                        && !inScope.Any(e => FhirIgProfile.Canonical(e.DeclaredProfile) == required.Url))
                    {
                        findings.Add(ErrorFinding("REQUIRED_PROFILE_NOT_DECLARED",
                            $"The CapabilityStatement does not declare the required profile {required.Url}."));
                    }
                }

                foreach (var entry in inScope)
                {
                    var profile = ig.FindProfile(entry.DeclaredProfile);
                    if (profile is null)
                    {
                        nonMatch.Add(new NonMatchEntryTally(entry.ResourceType, entry.DeclaredProfile,
                            new Dictionary<NonMatchOutcome, int> { [NonMatchOutcome.ProfileUnknown] = 1 }));
                        if (!skipped.Contains(entry.ResourceType))
                        {
                            skipped.Add(entry.ResourceType);
                            yield return new ConformanceWalkEvent.Skipped(entry.ResourceType);
                        }

                        continue;
                    }

                    var sample = await SampleAsync(session, entry.ResourceType, profile, options.SampleSize, cancellationToken);
                    int entryPassed = 0, entryFailed = 0;
                    var populated = profile.MustSupportElements.ToDictionary(p => p, _ => 0);

                    foreach (var resource in sample.Resources)
                    {
                        var report = NewReport(request.Endpoint, entry.ResourceType, resource.Id,
                            entry.DeclaredProfile, profile, FhirProfileChecker.Check(resource, profile));
                        totalErrors += report.ErrorCount;
                        totalWarnings += report.WarningCount;
                        if (report.Passed)
                        {
                            entryPassed++;
                        }
                        else
                        {
                            entryFailed++;
                        }

                        foreach (var path in profile.MustSupportElements)
                        {
                            if (FhirProfileChecker.IsPresent(resource, path))
                            {
                                populated[path]++;
                            }
                        }

                        yield return new ConformanceWalkEvent.Report(report);
                    }

                    passed += entryPassed;
                    failed += entryFailed;
                    if (sample.Resources.Count > 0)
                    {
                        attempted++;
                    }

                    census.Add(new ResourceCensus(entry.ResourceType, entry.DeclaredProfile, sample.Resources.Count, entryPassed, entryFailed));
                    evidence.AddRange(profile.MustSupportElements.Select(path => new MustSupportElementEvidence(
                        entry.ResourceType, profile.Url, path, populated[path], sample.Resources.Count)));
                    if (sample.Outcomes.Count > 0)
                    {
                        nonMatch.Add(new NonMatchEntryTally(entry.ResourceType, entry.DeclaredProfile, sample.Outcomes));
                    }
                }
            }
        }

        var endpointErrors = findings.Count(f => f.Severity == ConformanceFindingSeverity.Error);
        yield return new ConformanceWalkEvent.Summary(
            declared,
            attempted,
            skipped,
            totalErrors + endpointErrors,
            totalWarnings,
            passed,
            failed,
            passed + failed > 0 && failed == 0 && endpointErrors == 0,
            census,
            evidence,
            nonMatch,
            findings);
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<CapabilityStatementEntry>>> GetCapabilityEntriesAsync(
        string endpoint,
        string? bearerToken,
        CancellationToken cancellationToken = default)
    {
        using var session = Open(endpoint, bearerToken);
        var capability = await ReadCapabilityAsync(session, cancellationToken);
        return capability.IsFailure
            ? Result<IReadOnlyList<CapabilityStatementEntry>>.Failure(Error.Create("CONFORM_METADATA_UNREADABLE", capability.Error.Message))
            : Result<IReadOnlyList<CapabilityStatementEntry>>.Success(ToEntries(capability.Value));
    }

    private IReadOnlyList<CapabilityStatementEntry> ToEntries(CapabilityStatement capability)
    {
        var entries = new List<CapabilityStatementEntry>();
        foreach (var rest in capability.Rest.Where(r => r.Mode is null or CapabilityStatement.RestfulCapabilityMode.Server))
        {
            foreach (var resource in rest.Resource)
            {
                var type = resource.Type;
                if (string.IsNullOrEmpty(type))
                {
                    continue;
                }

                var profiles = resource.SupportedProfile
                    .Append(resource.Profile)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (profiles.Count == 0)
                {
                    // A type declared without profiles is checked as the base resource.
                    profiles.Add("http://hl7.org/fhir/StructureDefinition/" + type);
                }

                entries.AddRange(profiles.Select(p => new CapabilityStatementEntry(
                    type, p!, _igs.FindProfile(p!)?.Required == true)));
            }
        }

        return entries;
    }

    private async Task<IReadOnlyList<string>> RequiredProfilesAsync(FhirIgDefinition ig, CancellationToken cancellationToken)
    {
        var required = ig.Profiles.Where(p => p.Required).Select(p => p.Url).ToList();
        var now = DateTimeOffset.UtcNow;
        var suites = (await _packs.ListAsync(cancellationToken))
            .Where(p => p.Ig == ig.Key)
            .Select(p => p.SuiteId)
            .Distinct(StringComparer.Ordinal);

        foreach (var suite in suites)
        {
            var selected = await _packs.SelectAsync(suite, now, cancellationToken);
            if (selected.IsSuccess)
            {
                required.AddRange(selected.Value.RequiredProfiles.Select(FhirIgProfile.Canonical));
            }
        }

        return required.Distinct(StringComparer.Ordinal).ToArray();
    }

    private static bool InScope(EndpointProbeRequest request, string resourceType) =>
        request.OnlyResources is null || request.OnlyResources.Contains(resourceType, StringComparer.Ordinal);

    /// <summary>
    /// Reads up to a page of instances and takes those claiming the profile first, then others,
    /// up to the sample size; counts what did not match.
    /// </summary>
    private static async Task<WalkSample> SampleAsync(
        FhirSession session, string resourceType, FhirIgProfile profile, int sampleSize, CancellationToken cancellationToken)
    {
        var outcomes = new Dictionary<NonMatchOutcome, int>();
        Bundle? bundle;
        try
        {
            bundle = await session.Client.SearchAsync(new SearchParams().LimitTo(SearchPageSize), resourceType, cancellationToken);
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            outcomes[NonMatchOutcome.ReadFailed] = 1;
            return new WalkSample([], outcomes);
        }

        var instances = bundle?.Entry
            .Select(e => e.Resource)
            .Where(r => r is not null && r.TypeName == resourceType)
            .ToList() ?? [];
        if (instances.Count == 0)
        {
            outcomes[NonMatchOutcome.NoInstances] = 1;
            return new WalkSample([], outcomes);
        }

        var sample = instances
            .OrderBy(r => FhirProfileChecker.ClaimsProfile(r, profile.Url) ? 0 : 1)
            .Take(sampleSize)
            .ToList();
        var unclaimed = sample.Count(r => !FhirProfileChecker.ClaimsProfile(r, profile.Url));
        if (unclaimed > 0)
        {
            outcomes[NonMatchOutcome.ProfileNotClaimed] = unclaimed;
        }

        return new WalkSample(sample, outcomes);
    }

    private static async Task<Result<CapabilityStatement>> ReadCapabilityAsync(FhirSession session, CancellationToken cancellationToken)
    {
        try
        {
            var capability = await session.Client.CapabilityStatementAsync(null, cancellationToken);
            return capability is null
                ? Result<CapabilityStatement>.Failure(Error.Create("ENDPOINT_METADATA_UNREADABLE",
                    $"{session.Endpoint}/metadata returned no CapabilityStatement."))
                : Result<CapabilityStatement>.Success(capability);
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            return Result<CapabilityStatement>.Failure(Error.Create("ENDPOINT_METADATA_UNREADABLE",
                $"{session.Endpoint}/metadata could not be read: {ex.Message}"));
        }
    }

    private static async Task<Result<Resource>> ReadResourceAsync(FhirSession session, string location, CancellationToken cancellationToken)
    {
        try
        {
            var resource = await session.Client.ReadAsync<Resource>(location, null, null, cancellationToken);
            return resource is null
                ? Result<Resource>.Failure(Error.Create("RESOURCE_NOT_FOUND", $"{location} was not returned."))
                : Result<Resource>.Success(resource);
        }
        catch (FhirOperationException ex) when (ex.Status is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            return Result<Resource>.Failure(Error.Create("RESOURCE_NOT_FOUND", $"{location} does not exist on the endpoint."));
        }
        catch (Exception ex) when (IsTransportFailure(ex, cancellationToken))
        {
            return Result<Resource>.Failure(Error.Create("RESOURCE_READ_FAILED", $"{location} could not be read: {ex.Message}"));
        }
    }

    /// <summary>Everything but the caller's own cancellation counts as the endpoint failing.</summary>
    private static bool IsTransportFailure(Exception ex, CancellationToken cancellationToken) =>
        !(ex is OperationCanceledException && cancellationToken.IsCancellationRequested);

    private static ConformanceReport NewReport(
        string endpoint, string resourceType, string? resourceId, string requestedProfile,
        FhirIgProfile? profile, IEnumerable<ConformanceFinding> findings) => new()
    {
        Endpoint = endpoint,
        ResourceType = resourceType,
        ResourceId = resourceId,
        ProfileRequested = requestedProfile,
        ProfileResolved = profile?.Url,
        Findings = findings.OrderBy(f => f.Severity).ToArray(),
    };

    private static ConformanceFinding ErrorFinding(string code, string message) =>
        new(ConformanceFindingSeverity.Error, code, message);

    private FhirSession Open(string endpoint, string? bearerToken)
    {
        var http = new HttpClient(_handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) };
        if (!string.IsNullOrEmpty(bearerToken))
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        var settings = new FhirClientSettings { PreferredFormat = ResourceFormat.Json };
        return new FhirSession(endpoint.TrimEnd('/'), http, new FhirClient(endpoint, http, settings));
    }

    private sealed record WalkSample(IReadOnlyList<Resource> Resources, IReadOnlyDictionary<NonMatchOutcome, int> Outcomes);

    private sealed record FhirSession(string Endpoint, HttpClient Http, FhirClient Client) : IDisposable
    {
        public void Dispose()
        {
            Client.Dispose();
            Http.Dispose();
        }
    }
}
