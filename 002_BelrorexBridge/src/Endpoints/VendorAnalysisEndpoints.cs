/*
 * Handles a POST that takes sample messages, runs vendor pattern detection on them, records one
 * usage event and returns the detected vendor with a flat list of per-field patterns. Blank
 * messages are dropped first, and with none left the call stops with a 400 before detection or
 * metering runs. A failed detection also returns 400 and is not metered. FlattenFieldPatterns
 * turns the nested segment-to-field pattern map of the result into rows named "segment.field".
 */
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Application.Interfaces.Configuration;

namespace Belrorex.Bridge.Endpoints;

/// <summary>Vendor signature analysis with usage metering.</summary>
public static class VendorAnalysisEndpoints
{
    public static RouteGroupBuilder MapVendorAnalysisEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/config/analyze", async (
            AnalyzeVendorRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IMultiStandardVendorDetectionService vendorDetection,
            [Microsoft.AspNetCore.Mvc.FromServices] IUsageMeteringService metering) =>
        {
            // A null Messages list becomes empty, and whitespace-only entries are removed before
            // counting, so ["", "  "] is rejected with INVALID_REQUEST.
            var messages = request.Messages?.Where(m => !string.IsNullOrWhiteSpace(m)).ToList() ?? [];

            if (messages.Count == 0)
            {
                return ApiResults.BadRequest(
                    "INVALID_REQUEST",
                    "At least one sample message is required. Send 3-5 samples from the same vendor for accurate detection.");
            }

            // Detection always runs with a default-constructed InferenceOptions; the request
            // carries no options.
            var result = await vendorDetection.AnalyzeVendorPatternsAsync(messages, new Core.Domain.Configuration.Entities.InferenceOptions());
            if (result.IsFailure)
            {
                return ApiResults.BadRequest("ANALYSIS_FAILED", result.Error.Message);
            }

            var vendorConfig = result.Value;
            var patterns = FlattenFieldPatterns(vendorConfig);
            // The signature name wins unless it is empty or "Unknown". After that comes the
            // caller's Vendor, then the address vendor, and the result can still be null. Example:
            // signature "Unknown", request Vendor "Acme" gives "Acme".
            var vendorName = vendorConfig.Signature?.Name is { Length: > 0 } n && n != "Unknown"
                ? n
                : request.Vendor ?? vendorConfig.Address?.Vendor;

            // Metering happens only after a successful analysis. The quantity is the count of
            // non-blank messages, and the JSON detail carries the chosen vendor and the pattern
            // count.
            await metering.RecordEventAsync("vendor_analyzed", messages.Count,
                System.Text.Json.JsonSerializer.Serialize(new { Vendor = vendorName, Patterns = patterns.Count }));

            var response = new AnalyzeVendorResponse
            {
                Vendor = vendorName,
                Patterns = patterns,
                Summary =
                    $"Analyzed {messages.Count} sample message(s): {patterns.Count} field pattern(s) detected" +
                    (vendorConfig.Signature is { Name.Length: > 0 } sig
                        ? $"; vendor signature '{sig.Name}' at {sig.Confidence:P0} confidence."
                        : "."),
            };
            return Results.Ok(ApiResponse<AnalyzeVendorResponse>.Ok(response));
        })
        .Produces<ApiResponse<AnalyzeVendorResponse>>(StatusCodes.Status200OK);

        return group;
    }

    private static List<VendorFieldPatternDto> FlattenFieldPatterns(Core.Domain.Configuration.Entities.VendorConfiguration config)
    {
        var patterns = new List<VendorFieldPatternDto>();
        // When FieldPatterns or its SegmentPatterns is null, an empty dictionary is used, so no
        // patterns are produced.
        foreach (var (segName, segment) in config.FieldPatterns?.SegmentPatterns
                               ?? new Dictionary<string, Core.Domain.Configuration.Entities.SegmentPattern>())
        {
            // FieldFrequencies is used when it has entries; otherwise the segment falls back to
            // Fields.
            var fields = segment.FieldFrequencies is { Count: > 0 }
                ? segment.FieldFrequencies
                : segment.Fields;
            // Fields are emitted in key order, and any field whose frequency is zero or below is
            // skipped.
            foreach (var (fieldNumber, freq) in fields.OrderBy(f => f.Key))
            {
                if (freq.Frequency <= 0) continue;
                patterns.Add(new VendorFieldPatternDto
                {
                    Field = $"{segName}.{fieldNumber}",
                    Frequency = freq.Frequency,
                    Example = freq.CommonValues
                        .OrderByDescending(v => v.Value)
                        .Select(v => v.Key)
                        .FirstOrDefault(),
                });
            }
        }
        return patterns;
    }
}
