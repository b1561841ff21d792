/*
 * Exposes a GET artifact search route that turns optional query-string filters into an
 * ArtifactSearchQuery and runs it through the injected catalog service. Each returned item is
 * mapped to a response DTO by ToResponse. A catalog failure becomes 400 with an
 * ArtifactErrorResponse. On success, the total and truncation flag are passed through as the
 * service reported them.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Application.Interfaces.Artifacts;

namespace Belrorex.Bridge;

public static class ArtifactEndpoints
{
    public static RouteGroupBuilder MapArtifactEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/artifacts/search",
            async (
                [FromServices] IArtifactCatalogService artifactCatalog,
                [FromQuery] string? query,
                [FromQuery] string? kind,
                [FromQuery] string? vendor,
                [FromQuery] string? standard,
                [FromQuery] string? messageType,
                [FromQuery] bool? installedOnly,
                [FromQuery] bool? availableOnly,
                [FromQuery] int? limit,
                CancellationToken cancellationToken) =>
            {
                // Missing flags default to false and a missing limit to 20, while text filters
                // stay null. For example, ?query=x&limit=5 gives InstalledOnly=false,
                // AvailableOnly=false and Limit=5. A supplied limit is passed as given, including
                // zero or negative values.
                var result = await artifactCatalog.SearchArtifactsAsync(new ArtifactSearchQuery
                {
                    Query = query,
                    Kind = kind,
                    Vendor = vendor,
                    Standard = standard,
                    MessageType = messageType,
                    InstalledOnly = installedOnly ?? false,
                    AvailableOnly = availableOnly ?? false,
                    Limit = limit ?? 20
                }, cancellationToken);

                if (result.IsFailure)
                {
                    return Results.BadRequest(new ArtifactErrorResponse
                    {
                        Error = result.Error.Message
                    });
                }

                return Results.Ok(new ArtifactSearchResponse
                {
                    Query = string.IsNullOrWhiteSpace(query) ? null : query,
                    Items = result.Value.Items.Select(ToResponse).ToList(),
                    Total = result.Value.Total,
                    Truncated = result.Value.Truncated
                });
            }).Produces<ArtifactSearchResponse>();

        return group;
    }

    /// <summary>
    /// Copies the fields one to one without transformation, so a field added to ArtifactSearchItem
    /// stays hidden from clients until it is copied here too.
    /// </summary>
    private static ArtifactItemResponse ToResponse(ArtifactSearchItem item)
    {
        return new ArtifactItemResponse
        {
            Id = item.Id,
            Name = item.Name,
            Kind = item.Kind,
            Title = item.Title,
            Description = item.Description,
            Vendor = item.Vendor,
            Standard = item.Standard,
            MessageType = item.MessageType,
            Source = item.Source,
            Installed = item.Installed,
            InstallCommand = item.InstallCommand,
            ForkedFrom = item.ForkedFrom
        };
    }
}
