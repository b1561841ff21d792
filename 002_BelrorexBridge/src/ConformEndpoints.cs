/*
 * Exposes the conformance operations over HTTP by registering routes on a route group the caller
 * supplies. Each handler turns the request body or query string into the conformance service's own
 * request types, awaits the service, and wraps the result in the ApiResponse envelope. The walk
 * and walk-stream routes share the same conversion helpers, so both apply the same scope. The
 * streaming route writes each walk event as one JSON line. The scorecard and badge routes render a
 * report that was already produced, using IG version stamps resolved from its profiles.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Application.Services.Conformance.Rendering;
using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Infrastructure.Standards.FHIR.R4.Validation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

public static class ConformEndpoints
{
    /// <summary>
    /// Returns the same group it was given, so callers can chain further mappings onto it.
    /// </summary>
    public static RouteGroupBuilder MapConformEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/conform/probe", async (
            ConformProbeRequest request,
            [FromServices] IConformanceService conformance,
            CancellationToken cancellationToken) =>
        {
            // Single-resource probe: the raw auth string is reduced by ExtractBearerToken, so
            // "Bearer abc" and "abc" both reach the service as "abc".
            var facadeRequest = new ConformanceRequest(
                request.Endpoint,
                ExtractBearerToken(request.Auth),
                request.ResourceType,
                request.ResourceId,
                request.Profile);

            ConformanceReport report = await conformance.ProbeAsync(facadeRequest, cancellationToken);
            return Results.Ok(ApiResponse<ConformanceReport>.Ok(report));
        });

        group.MapPost("/conform/walk", async (
            ConformWalkRequest request,
            [FromServices] IConformanceService conformance,
            CancellationToken cancellationToken) =>
        {
            // Waits for the whole endpoint walk to finish before replying with one report;
            // walk-stream below sends the same walk incrementally instead.
            EndpointConformanceReport report = await conformance.ProbeEndpointAsync(
                ToProbeRequest(request), ToWalkOptions(request), cancellationToken);
            return Results.Ok(ApiResponse<EndpointConformanceReport>.Ok(report));
        });

        group.MapPost("/conform/walk-stream", async (
            ConformWalkRequest request,
            [FromServices] IConformanceService conformance,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
        {
            // Set before the first write, because the headers go out with the first flushed body
            // bytes and cannot change afterwards.
            httpContext.Response.ContentType = "application/x-ndjson";

            // The token goes both to the producing method and to the enumeration, so a client
            // disconnect can stop the walk from either side.
            await foreach (ConformanceWalkEvent evt in conformance
                .ProbeEndpointStreamAsync(ToProbeRequest(request), ToWalkOptions(request), cancellationToken)
                .WithCancellation(cancellationToken))
            {
                ConformWalkFrameDto frame = ToFrame(evt);
                string line = JsonSerializer.Serialize(frame, NdjsonOptions);
                // The trailing newline ends each NDJSON record, and the flush after every event
                // lets the client see each frame as it is produced rather than when the buffer
                // fills.
                await httpContext.Response.WriteAsync(line + "\n", cancellationToken);
                await httpContext.Response.Body.FlushAsync(cancellationToken);
            }
        });

        group.MapGet("/conform/metadata", async (
            [FromQuery] string endpoint,
            [FromQuery(Name = "auth")] string? auth,
            [FromServices] IConformanceService conformance,
            CancellationToken cancellationToken) =>
        {
            // Only a missing or whitespace endpoint is rejected here; auth is optional and may
            // stay null.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return Results.BadRequest(ApiResponse<ConformMetadataResponse>.Fail(
                    "CONFORM_ENDPOINT_REQUIRED", "An 'endpoint' query parameter is required."));
            }

            var resolution = await conformance.GetCapabilityEntriesAsync(
                endpoint, ExtractBearerToken(auth), cancellationToken);

            // A failed capability lookup is answered as 400 with the service's own error code and
            // message, not as a server error.
            if (!resolution.IsSuccess)
            {
                return Results.BadRequest(ApiResponse<ConformMetadataResponse>.Fail(
                    resolution.Error.Code, resolution.Error.Message));
            }

            var response = new ConformMetadataResponse
            {
                Endpoint = endpoint,
                DeclaredEntries = resolution.Value.Select(ToDto).ToList(),
            };

            return Results.Ok(ApiResponse<ConformMetadataResponse>.Ok(response));
        });

        // Runs synchronously: it reports every known IG key together with whether that IG is
        // currently installed.
        group.MapGet("/conform/igs", ([FromServices] IFhirIGService igs) =>
        {
            var knownIgs = igs.KnownIGKeys
                .Select(key => new ConformIgDto
                {
                    Key = key,
                    Installed = igs.IsIGInstalled(key),
                })
                .ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<ConformIgDto>>.Ok(knownIgs));
        });

        group.MapGet("/conform/packs", async (
            [FromServices] IConformPackSelector selector,
            CancellationToken cancellationToken) =>
        {
            IReadOnlyList<ConformPackOption> packs = await selector.ListAsync(cancellationToken);
            return Results.Ok(ApiResponse<IReadOnlyList<ConformPackOption>>.Ok(packs));
        });

        // The report comes from the client, for example one previously returned by the walk route;
        // the rendered HTML is returned as a string inside the JSON envelope.
        group.MapPost("/conform/scorecard", (
            EndpointConformanceReport report,
            [FromServices] IFhirIGService igs) =>
        {
            string html = HtmlScorecardRenderer.RenderEndpoint(report, StampsFor(report, igs));
            return Results.Ok(ApiResponse<string>.Ok(html));
        });

        group.MapPost("/conform/badge", (
            EndpointConformanceReport report,
            [FromServices] IFhirIGService igs) =>
        {
            var stamps = StampsFor(report, igs);
            // A label is shown only when exactly one stamp resolves; with zero or two stamps, for
            // example, the badge has no IG label.
            string? igLabel = stamps.Count == 1 ? stamps[0].Label : null;
            // The verdict comes from two flags of the report: whether it passed, and whether it
            // had no coverage at all.
            BadgeVerdict verdict = BadgeRenderer.ToVerdict(report.Passed, report.HasNoCoverage);
            string svg = BadgeRenderer.RenderSvg(verdict, "conform", igLabel);
            return Results.Ok(ApiResponse<string>.Ok(svg));
        });

        return group;
    }

    private static IReadOnlyList<IgVersionStamp> StampsFor(
        EndpointConformanceReport report, IFhirIGService igs)
    {
        // Collect the resolved (or else requested) profile URL of each
        // per-resource probe and resolve the IG version stamps for them.
        return igs.ResolveStampsForProfiles(report.Reports
            .Select(r => r.ProfileResolved ?? r.ProfileRequested));
    }

    private static ConformCapabilityEntryDto ToDto(CapabilityStatementEntry entry)
    {
        return new ConformCapabilityEntryDto
        {
            ResourceType = entry.ResourceType,
            DeclaredProfile = entry.DeclaredProfile,
            IsRequiredProfile = entry.IsRequiredProfile,
        };
    }

    private static EndpointProbeRequest ToProbeRequest(ConformWalkRequest request)
    {
        // Conversion goes through the shared scope record, which applies
        // resource selection, IG selection and the extracted credential.
        return ConformWalkScope.ToProbeRequest(
            request.Endpoint,
            ExtractBearerToken(request.Auth),
            request.OnlyResources,
            request.Ig);
    }

    private static WalkOptions ToWalkOptions(ConformWalkRequest request)
    {
        return ConformWalkScope.ToWalkOptions(request.SampleSize);
    }

    private static ConformWalkFrameDto ToFrame(ConformanceWalkEvent evt)
    {
        // Each event variant becomes a frame tagged by Type, with only that variant's field set.
        // The unset fields stay null and are dropped by NdjsonOptions. An unrecognised subtype
        // throws, and on the streaming route that happens after earlier lines have already been
        // sent.
        return evt switch
        {
            ConformanceWalkEvent.Report r => new ConformWalkFrameDto
            {
                Type = "report",
                Report = r.Value,
            },
            ConformanceWalkEvent.Skipped s => new ConformWalkFrameDto
            {
                Type = "skipped",
                SkippedResourceType = s.ResourceType,
            },
            ConformanceWalkEvent.Summary s => new ConformWalkFrameDto
            {
                Type = "summary",
                Summary = new ConformWalkSummaryDto
                {
                    Declared = s.Declared,
                    Attempted = s.Attempted,
                    SkippedResourceTypes = s.SkippedResourceTypes,
                    TotalErrors = s.TotalErrors,
                    TotalWarnings = s.TotalWarnings,
                    ResourcesPassed = s.ResourcesPassed,
                    ResourcesFailed = s.ResourcesFailed,
                    Passed = s.Passed,
                    Census = s.Census,
                    MustSupportEvidence = s.MustSupportEvidence,
                    NonMatchEntries = s.NonMatchEntries,
                },
            },
            _ => throw new System.ArgumentOutOfRangeException(nameof(evt), evt.GetType().Name, "Unknown walk event"),
        };
    }

    /// <summary>
    /// Traces: null or "   " gives null; "bearer  xyz " gives "xyz" because the prefix match
    /// ignores case and Trim removes the extra spaces; "xyz" gives "xyz". "Bearer" with no trailing
    /// space does not match the prefix and is returned unchanged.
    /// </summary>
    private static string? ExtractBearerToken(string? auth)
    {
        if (string.IsNullOrWhiteSpace(auth))
        {
            return null;
        }

        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? auth["Bearer ".Length..].Trim()
            : auth.Trim();
    }

    /// <summary>
    /// Built once and reused for every streamed frame: camelCase property names, null properties
    /// omitted, and enums written as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions NdjsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}
