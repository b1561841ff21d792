/*
 * Maps a GET /ai/journeys route onto the supplied route group, returning every journey from the
 * injected journey catalog wrapped in ApiResponse.Ok. ToResponse flattens each journey into
 * response records: it copies scalar fields, looks up each segment's playbook in the playbook
 * catalog to get a display title, and copies handoffs unchanged. Both catalogs are resolved from
 * dependency injection on each request. The group is returned so mapping calls can be chained.
 */
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

namespace Belrorex.Bridge.Endpoints;

public static class LumenJourneyEndpoints
{
    public static RouteGroupBuilder MapLumenJourneyEndpoints(this RouteGroupBuilder group)
    {
        // The lambda is static, so it captures nothing from the enclosing scope. Produces only
        // adds endpoint metadata describing the success body type.
        group.MapGet("/ai/journeys", static (
                [FromServices] LumenCrossAppJourneyCatalog journeys,
                [FromServices] LumenPlaybookCatalog playbooks) =>
            Results.Ok(ApiResponse<LumenJourneyListResponse>.Ok(new LumenJourneyListResponse
            {
                Journeys = journeys.GetJourneys()
                    .Select(journey => ToResponse(journey, playbooks))
                    .ToArray()
            })))
            .Produces<ApiResponse<LumenJourneyListResponse>>();

        return group;
    }

    /// <summary>
    /// Segments and handoffs are converted with ToArray, so the response holds finished lists
    /// rather than deferred queries over the catalogs.
    /// </summary>
    internal static LumenJourneyResponse ToResponse(LumenCrossAppJourney journey, LumenPlaybookCatalog playbooks)
    {
        return new LumenJourneyResponse
        {
            Id = journey.Id,
            JourneyId = journey.JourneyId,
            Version = journey.Version,
            Title = journey.Title,
            Summary = journey.Summary,
            Segments = journey.Segments.Select(segment =>
            {
                // If Find returns null for an unknown playbook id, the title falls back to the id
                // itself, so one missing playbook does not fail the whole response.
                var playbook = playbooks.Find(segment.PlaybookId);
                return new LumenJourneySegmentResponse
                {
                    Product = segment.ProductToken,
                    PlaybookId = segment.PlaybookId,
                    PlaybookTitle = playbook?.Title ?? segment.PlaybookId
                };
            }).ToArray(),
            Handoffs = journey.Handoffs.Select(handoff => new LumenJourneyHandoffResponse
            {
                FromProduct = handoff.FromProduct,
                ToProduct = handoff.ToProduct,
                ArtifactKind = handoff.ArtifactKind,
                DeeplinkTemplate = handoff.DeeplinkTemplate
            }).ToArray()
        };
    }
}

public sealed record LumenJourneyListResponse
{
    public required IReadOnlyList<LumenJourneyResponse> Journeys { get; init; }
}

/// <summary>
/// Every property is required and init-only, so all of them must be set in the object initializer.
/// </summary>
public sealed record LumenJourneyResponse
{
    public required string Id { get; init; }
    public required string JourneyId { get; init; }
    public required int Version { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public required IReadOnlyList<LumenJourneySegmentResponse> Segments { get; init; }
    public required IReadOnlyList<LumenJourneyHandoffResponse> Handoffs { get; init; }
}

public sealed record LumenJourneySegmentResponse
{
    public required string Product { get; init; }
    public required string PlaybookId { get; init; }
    public required string PlaybookTitle { get; init; }
}

public sealed record LumenJourneyHandoffResponse
{
    public required string FromProduct { get; init; }
    public required string ToProduct { get; init; }
    public required string ArtifactKind { get; init; }
    /// <summary>
    /// The template is copied through as-is; no placeholder substitution happens here.
    /// </summary>
    public required string DeeplinkTemplate { get; init; }
}
