/*
 * Exposes compliance reports over HTTP by mapping four routes onto a caller-supplied route group,
 * each delegating to IComplianceReportService resolved from DI. Listing and generation wrap their
 * results in ApiResponse envelopes, while the two download routes return the service's file bytes
 * directly. Service failures become 400 for generation and 404 for downloads, carrying the error's
 * text. The group is returned so registrations can be chained.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Loft.Compliance;
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Bridge.Endpoints;

public static class ComplianceEndpoints
{
    public static RouteGroupBuilder MapComplianceEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/loft/reports/compliance", async ([FromServices] IComplianceReportService service) =>
            {
                var reports = await service.ListReportsAsync();
                return Results.Ok(ApiResponse<IReadOnlyList<ComplianceReportSummaryDto>>.Ok(reports));
            });

        group.MapPost("/loft/reports/generate", async (GenerateComplianceReportRequest request, [FromServices] IComplianceReportService service) =>
            {
                // A null, empty or whitespace-only period is rejected with 400 before the service
                // is called.
                if (string.IsNullOrWhiteSpace(request.Period))
                    return Results.BadRequest(ApiResponse<string>.Fail("VALIDATION_ERROR", "period is required"));

                var dto = new ComplianceReportRequest
                {
                    Period = request.Period,
                    ReportTypes = request.ReportTypes
                };

                var result = await service.GenerateReportAsync(dto);

                // On success result.Value is the new report id, used both in the Location path and
                // as the response body.
                return result.IsSuccess
                    ? Results.Created($"/api/loft/reports/compliance/{result.Value}", ApiResponse<string>.Ok(result.Value))
                    : Results.BadRequest(ApiResponse<string>.Fail("GENERATE_FAILED", result.Error.ToString()));
            });

        group.MapGet("/loft/reports/compliance/{id}", async (string id, HttpContext context, [FromServices] IComplianceReportService service) =>
            {
                // Only the first Accept header value is inspected, with case-sensitive substring
                // checks: "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                // gives excel, "text/html" gives html, and a missing header or anything else gives
                // pdf.
                var formatHeader = context.Request.Headers.Accept.FirstOrDefault() ?? "application/pdf";
                var format = formatHeader.Contains("excel") || formatHeader.Contains("spreadsheet")
                    ? "excel"
                    : formatHeader.Contains("html")
                        ? "html"
                        : "pdf";

                var download = await service.GetReportAsync(id, format);
                if (download.IsFailure)
                    return Results.NotFound(ApiResponse<string>.Fail("NOT_FOUND", download.Error.ToString()));

                var file = download.Value;
                return Results.File(file.Data, file.ContentType, file.FileName);
            });

        // The literal "latest" segment takes routing precedence over the {id} parameter, so this
        // route answers that path; the format query defaults to pdf and skips the Accept mapping.
        group.MapGet("/loft/reports/compliance/latest", async (string? format, [FromServices] IComplianceReportService service) =>
            {
                var requestedFormat = format ?? "pdf";
                var result = await service.GetLatestReportAsync(requestedFormat);
                if (result.IsFailure)
                    return Results.NotFound(ApiResponse<string>.Fail("NOT_FOUND", result.Error.ToString()));

                var value = result.Value;
                return Results.File(value.Data, value.ContentType, value.FileName);
            });

        return group;
    }
}
