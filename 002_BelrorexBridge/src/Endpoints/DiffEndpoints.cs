/*
 * Compares a left and a right message supplied inline, using IMessageDiffService and a DiffContext
 * built from the request's optional standard and ignored-field list. On success it records one
 * usage event and returns the service's MessageDiff unchanged. On failure it returns a 400 with
 * the service's own error code and message, and records no usage.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Application.Interfaces.Comparison;
using Belrorex.Core.Domain.Comparison.Entities;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// API endpoints for comparing two HL7v2 messages structurally — identifies added,
/// removed, and changed fields with segment context.
/// </summary>
public static class DiffEndpoints
{
    public static RouteGroupBuilder MapDiffEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/diff", async (
            DiffRequest request,
            [FromServices] IMessageDiffService diffService,
            [FromServices] IUsageMeteringService metering) =>
        {
            // A null Standard or IgnoredFields becomes an empty collection, so the service always
            // receives non-null lists. Both sources are marked inline and labelled "left" and
            // "right".
            var context = new DiffContext
            {
                ComparisonType = ComparisonType.Generic,
                Standards = request.Standard is null ? [] : [request.Standard],
                IgnoredFields = request.IgnoredFields ?? [],
                LeftSource = new MessageSource { SourceType = "inline", Identifier = "left" },
                RightSource = new MessageSource { SourceType = "inline", Identifier = "right" },
                InitiatedBy = "gui",
            };

            var result = await diffService.CompareMessagesAsync(request.LeftMessage, request.RightMessage, context);

            if (result.IsSuccess)
            {
                // Each successful comparison is counted as one unit under the "message_validated"
                // event name.
                await metering.RecordEventAsync("message_validated", 1);
                return Results.Ok(ApiResponse<MessageDiff>.Ok(result.Value));
            }

            // This route builds the 400 with Results.BadRequest and ApiResponse.Fail, so the
            // service's own error code reaches the caller.
            return Results.BadRequest(ApiResponse<MessageDiff>.Fail(result.Error.Code, result.Error.Message));
        })
        .Produces<ApiResponse<MessageDiff>>();

        return group;
    }
}
