/*
 * Registers admin observability routes under /admin/observability, all behind the LoftAdmin
 * policy. The two SLA routes first check that the org in the URL matches the caller's tenant. They
 * then load the org's SLA definitions from the enterprise repository and walk them one interface
 * at a time. The overview route asks the SLA service for a report per interface and aggregates
 * compliance, breaches and uptime, while the violations route reads stored breaches and merges
 * them into one list. Per-interface failures are skipped silently; only a failed definitions
 * lookup produces an error response. The cost route returns fixed guidance text.
 */
namespace Belrorex.Bridge.Endpoints;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Enterprise;

/// <summary>
/// Observability endpoints: SLA compliance reports, breach detection, cost metrics.
/// </summary>
public static class ObservabilityEndpoints
{
    public static RouteGroupBuilder MapObservabilityEndpoints(this RouteGroupBuilder group)
    {
        // Grouping first means every route below inherits both the path prefix and the
        // authorization policy.
        var obs = group.MapGroup("/admin/observability").RequireAuthorization("LoftAdmin");

        // The guid route constraint keeps malformed ids from reaching the handler; from and to
        // bind from the query string and may be absent.
        obs.MapGet("/sla/{orgId:guid}", async (
            Guid orgId,
            DateTime? from,
            DateTime? to,
            TenantContext tenant,
            [FromServices] ISlaService sla,
            [FromServices] IEnterpriseRepository repo) =>
        {
            // A tenant org id that is not a GUID, or one naming a different org, gets 404 rather
            // than 403.
            if (!Guid.TryParse(tenant.OrgId, out var ownOrgId) || ownOrgId != orgId) return Results.NotFound();
            // Defaults to the 30 days ending now, in UTC; each bound defaults on its own, so
            // passing only from measures from that point up to now.
            var periodFrom = from ?? DateTime.UtcNow.AddDays(-30);
            var periodTo = to ?? DateTime.UtcNow;

            var definitionsResult = await repo.GetSlaDefinitionsByOrgAsync(orgId);
            // A repository failure becomes a problem-details response carrying the repository's
            // message.
            if (!definitionsResult.IsSuccess)
                return Results.Problem(definitionsResult.Error.Message);

            var definitions = definitionsResult.Value;
            var reports = new List<SlaReportResponse>();
            var compliant = 0;
            var totalBreaches = 0;
            double uptimeSum = 0;

            foreach (var def in definitions)
            {
                var reportResult = await sla.CalculateReportAsync(def.InterfaceId, periodFrom, periodTo);
                // A failed calculation is dropped without an error, yet it still counts in
                // InterfaceCount and therefore in ViolatingCount: with 3 definitions, 1 failed and
                // 1 compliant report, CompliantCount is 1, ViolatingCount 2, and uptime is
                // averaged over 2 reports.
                if (reportResult.IsSuccess)
                {
                    var r = reportResult.Value;
                    reports.Add(SlaReportResponse.MapFrom(r));
                    if (r.OverallCompliant) compliant++;
                    totalBreaches += r.Breaches.Count;
                    uptimeSum += r.ActualUptimePercent;
                }
            }

            // Uptime is the mean over the successfully calculated reports, rounded to four places:
            // 99.9 and 99.5 give 99.7. With no reports it reports 100 instead of dividing by zero.
            return Results.Ok(new OrgSlaOverviewResponse
            {
                OrgId = orgId,
                InterfaceCount = definitions.Count,
                CompliantCount = compliant,
                ViolatingCount = definitions.Count - compliant,
                OverallUptimePercent = reports.Count > 0
                    ? Math.Round(uptimeSum / reports.Count, 4)
                    : 100.0,
                TotalBreaches = totalBreaches,
                InterfaceReports = reports
            });
        });

        // Unlike the overview, missing from and to are passed to the repository as null, so the
        // date range applied is whatever the repository does with null bounds.
        obs.MapGet("/sla/{orgId:guid}/violations", async (
            Guid orgId,
            DateTime? from,
            DateTime? to,
            TenantContext tenant,
            [FromServices] IEnterpriseRepository repo) =>
        {
            if (!Guid.TryParse(tenant.OrgId, out var ownOrgId) || ownOrgId != orgId) return Results.NotFound();
            var definitionsResult = await repo.GetSlaDefinitionsByOrgAsync(orgId);
            if (!definitionsResult.IsSuccess)
                return Results.Problem(definitionsResult.Error.Message);

            var allViolations = new List<SlaViolationResponse>();
            foreach (var def in definitionsResult.Value)
            {
                // A failed breach lookup for one interface is skipped, and the others are still
                // collected.
                var breachesResult = await repo.GetSlaBreachesAsync(def.InterfaceId, from, to);
                if (breachesResult.IsSuccess)
                {
                    // Projects each stored breach into the response shape; its CreatedAt becomes
                    // OccurredAt.
                    allViolations.AddRange(breachesResult.Value.Select(b => new SlaViolationResponse
                    {
                        InterfaceId = b.InterfaceId,
                        BreachType = b.BreachType,
                        Threshold = b.Threshold,
                        ActualValue = b.ActualValue,
                        OccurredAt = b.CreatedAt
                    }));
                }
            }

            // Sorting happens after merging, so breaches from different interfaces are interleaved
            // by time, newest first.
            return Results.Ok(new OrgSlaViolationsResponse
            {
                OrgId = orgId,
                TotalViolations = allViolations.Count,
                Violations = allViolations.OrderByDescending(v => v.OccurredAt).ToList()
            });
        });

        // Takes no inputs and does no lookups: the route always returns the same message, runbook
        // path and text estimates per cost item.
        obs.MapGet("/metrics/cost", () =>
            Results.Ok(new CostMetricsResponse
            {
                Message = "No Belrorex-hosted Bridge runtime is active. Review managed-provider usage in each provider dashboard.",
                Documentation = "infrastructure/runbooks/cost-spike.md",
                EstimatedMonthly = new Dictionary<string, string>
                {
                    ["bridge_runtime"] = "customer-managed",
                    ["database"] = "provider plan dependent",
                    ["sentry"] = "provider plan dependent",
                    ["cloudflare"] = "provider plan dependent"
                }
            }));

        return obs;
    }
}
