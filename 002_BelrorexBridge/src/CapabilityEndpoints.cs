/*
 * Exposes a GET route that builds a CapabilityQuery from optional standard and version values and
 * asks the injected signaling service for a report. The report is flattened into two DTO lists
 * inside an ApiResponse. There is no failure branch, so the handler returns 200 unless the service
 * throws.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Capability;
using Belrorex.Core.Domain.Capability;

namespace Belrorex.Bridge;

public static class CapabilityEndpoints
{
    public static RouteGroupBuilder MapCapabilityEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/capabilities", async (
            [FromQuery] string? standard,
            [FromQuery] string? version,
            [FromServices] ICapabilitySignalingService capabilities,
            CancellationToken cancellationToken) =>
        {
            var query = new CapabilityQuery(standard, version);
            var report = await capabilities.DescribeCapabilitiesAsync(query, cancellationToken);

            var response = new CapabilityReportResponse
            {
                GeneratedAt = report.GeneratedAt,
                Cells = report.Cells.Select(c => new CapabilityCellDto
                {
                    Standard = c.Standard,
                    MessageType = c.MessageType,
                    Version = c.Version,
                    Level = c.Level.ToString(),
                    Basis = c.Basis
                }).ToList(),
                ValidateCells = report.ValidateCells.Select(c => new ValidateCapabilityCellDto
                {
                    Standard = c.Standard,
                    ArtifactType = c.ArtifactType,
                    Level = c.Level.ToString(),
                    Basis = c.Basis
                }).ToList(),
            };

            return Results.Ok(ApiResponse<CapabilityReportResponse>.Ok(response));
        });

        return group;
    }
}
