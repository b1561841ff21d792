/*
 * Takes a single HL7v2 message, parses an optional day-based date shift, and de-identifies the
 * message through IDeIdentificationService with relationships preserved. On success it records a
 * usage event and returns the cleaned text with a summary of the counts. Both validation checks
 * run before any service call, so a blank message or a malformed shift never reaches the service
 * or the metering.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Domain.DeIdentification;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// API endpoints for de-identifying HL7v2 messages — strip or pseudonymize PHI
/// to produce safe sample data.
/// </summary>
public static class DeidentifyEndpoints
{
    /// <summary>
    /// Matches an optional sign, then digits, then a lowercase "d": "30d" gives 30, "-14d" gives
    /// -14 and "+7d" gives 7. Inputs such as "30", "30 d" or "30D" do not match.
    /// </summary>
    private static readonly Regex DateShiftPattern = new(@"^([+-]?\d+)d$", RegexOptions.Compiled);

    public static RouteGroupBuilder MapDeidentifyEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/deidentify", async (
            DeidentifyRequest request,
            [FromServices] IDeIdentificationService deidentService,
            [FromServices] IUsageMeteringService metering
            ) =>
        {
            if (string.IsNullOrWhiteSpace(request.Message))
                return ApiResults.BadRequest("INVALID_REQUEST", "A message to de-identify is required.");

            // A null or empty DateShift leaves this null, so no shift is requested. Input is
            // trimmed before matching.
            TimeSpan? dateShift = null;
            if (!string.IsNullOrEmpty(request.DateShift))
            {
                var m = DateShiftPattern.Match(request.DateShift.Trim());
                if (!m.Success)
                    return ApiResults.BadRequest("INVALID_PARAMETER",
                        "Invalid date-shift format. Use format like '30d' or '-14d'.");
                // Group 1 holds the signed digits, and int.Parse accepts the leading + or -.
                dateShift = TimeSpan.FromDays(int.Parse(m.Groups[1].Value));
            }

            var options = new DeIdentificationOptions
            {
                Salt = request.Salt,
                DateShift = dateShift,
                PreserveRelationships = true,
            };

            // The service works on a batch, so the one message is wrapped in a one-element
            // collection and only the first output is read back.
            var result = await deidentService.DeIdentifyMessagesAsync([request.Message], options);
            if (result.IsFailure)
                return ApiResults.BadRequest("DEIDENTIFY_FAILED", result.Error.Message);

            // If the service returns no messages, the response carries an empty string instead of
            // null.
            var clean = result.Value.DeIdentifiedMessages.FirstOrDefault() ?? string.Empty;
            var stats = result.Value.Statistics;

            // Metering happens only after a successful result. It records one event, with the
            // modified-field count serialized as JSON metadata, for example {"FieldsModified":5}.
            await metering.RecordEventAsync("message_deidentified", 1,
                JsonSerializer.Serialize(new { stats.FieldsModified }));

            return Results.Ok(ApiResponse<DeidentifyResponse>.Ok(new DeidentifyResponse
            {
                Deidentified = clean,
                FieldsModified = stats.FieldsModified,
                Summary = $"De-identified 1 message: {stats.FieldsModified} field(s) modified, {stats.DatesShifted} date(s) shifted, {stats.TotalIdentifiersProcessed} identifier(s) processed.",
            }));
        })
        .Produces<ApiResponse<DeidentifyResponse>>();

        return group;
    }
}
