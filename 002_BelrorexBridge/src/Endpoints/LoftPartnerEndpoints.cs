/*
 * Serves a per-partner scorecard over a time window. It finds the interfaces whose name contains
 * the partner ID and asks the analytics query engine for message and failure counts for each one.
 * Per-interface error rates and an overall rate are computed as percentages and returned with the
 * interface list in an ApiResponse.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Loft.Analytics;

namespace Belrorex.Bridge.Endpoints;

public static class LoftPartnerEndpoints
{
    public static RouteGroupBuilder MapLoftPartnerEndpoints(this RouteGroupBuilder group)
    {
        // Partner Scorecards
        group.MapGet("/loft/partners/{partnerId}/scorecard", async (
            string partnerId,
            DateTimeOffset? since,
            DateTimeOffset? until,
            [FromServices] ILoftInterfaceManager interfaceManager,
            [FromServices] IAnalyticsQueryEngine engine) =>
        {
            // The two bounds default separately: an omitted since means 30 days before now, and an
            // omitted until means now.
            var sinceTime = since ?? DateTimeOffset.UtcNow.AddDays(-30);
            var untilTime = until ?? DateTimeOffset.UtcNow;

            // List all interfaces and filter by name containing the partner ID
            var interfaces = await interfaceManager.ListAsync();
            // Matching is a case-insensitive substring test, so a short partner ID can match
            // several unrelated interface names. If nothing matches, the result is an empty
            // scorecard with zero totals and rates.
            var partnerInterfaces = interfaces
                .Where(i => i.Name.Contains(partnerId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var items = new List<PartnerScorecardItem>();
            long totalMessages = 0;
            long totalErrors = 0;

            // Aggregate volume + error counts per interface over the window.
            foreach (var iface in partnerInterfaces)
            {
                // An interface whose Id is not a GUID is skipped entirely and appears in neither
                // the item list nor the totals.
                if (!Guid.TryParse(iface.Id, out var interfaceGuid))
                    continue;

                // Only one row is requested, and the first row is read as this interface's totals
                // for the window.
                var query = new FilterQuery
                {
                    InterfaceId = interfaceGuid,
                    Since = sinceTime,
                    Until = untilTime,
                    Limit = 1
                };
                var result = await engine.QueryFilteredAsync(query);

                long messages = 0;
                long errors = 0;
                double errorRate = 0;
                // A failed query or an empty result leaves the interface at zero counts, but it is
                // still listed and included in InterfaceCount.
                if (result.IsSuccess && result.Value.Rows.Count > 0)
                {
                    var row = result.Value.Rows[0];
                    messages = row.MessagesTotal;
                    errors = row.MessagesFailed;
                    // This is a percentage, not a fraction: 5 failures out of 200 messages gives
                    // 2.5.
                    errorRate = messages > 0 ? (double)errors / messages * 100 : 0;
                }

                totalMessages += messages;
                totalErrors += errors;

                items.Add(new PartnerScorecardItem
                {
                    InterfaceId = iface.Id,
                    InterfaceName = iface.Name,
                    MessagesTotal = messages,
                    MessagesFailed = errors,
                    ErrorRate = Math.Round(errorRate, 2)
                });
            }

            // The overall rate comes from the summed counts, not from an average of per-interface
            // rates, so busier interfaces weigh more: 10 of 100 plus 0 of 900 gives 1.0, not 5.0.
            var overallErrorRate = totalMessages > 0 ? Math.Round((double)totalErrors / totalMessages * 100, 2) : 0;

            // PartnerName is set to the partner ID exactly as given in the route.
            var scorecard = new ScorecardResponse
            {
                PartnerId = partnerId,
                PartnerName = partnerId,
                Interfaces = items,
                Aggregate = new ScorecardMetrics
                {
                    TotalMessages = totalMessages,
                    TotalErrors = totalErrors,
                    OverallErrorRate = overallErrorRate,
                    InterfaceCount = items.Count,
                    SlaCompliantCount = items.Count(i => i.SlaCompliant == true)
                }
            };

            return Results.Ok(ApiResponse<ScorecardResponse>.Ok(scorecard));
        });

        return group;
    }
}
