/*
 * Exposes HTTP routes for deviation fingerprints, interface baselines and remediation results on a
 * caller-supplied route group. Each handler turns query or route values into a query object or
 * key, calls injected repositories or services, projects the domain records through ToSummary,
 * ToProvenance or ToRemediationSummary, and wraps the result in an ApiResponse envelope. Keyed
 * deviation routes load the fingerprint first and answer 404 before any further lookup or write.
 * ParseEnum and ParseSinceTime turn bad filter text into null, which drops that filter instead of
 * rejecting the request. The class holds no mutable state, only the two trend-window constants.
 */
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Models;
using Belrorex.Loft.Intelligence;
using Belrorex.Loft.Metrics;
using Microsoft.AspNetCore.Mvc;

namespace Belrorex.Bridge.Endpoints;

public static class LoftIntelligenceEndpoints
{
    /// <summary>
    /// Trend window used by the drift route when no hours value is given.
    /// </summary>
    private const int DefaultTrendWindowHours = 24;
    /// <summary>
    /// Upper bound for the drift trend window; larger requested values are clamped down to it
    /// rather than rejected.
    /// </summary>
    private const int MaxTrendWindowHours = 336; // 14 days

    /// <summary>
    /// Registers every route on the given group and returns that same group, so the caller can keep
    /// chaining; the paths are relative to the group's prefix.
    /// </summary>
    public static RouteGroupBuilder MapLoftIntelligenceEndpoints(this RouteGroupBuilder group)
    {
        // Deviation endpoints
        group.MapGet("/loft/deviations", async (
            string? interfaceId,
            string? severity,
            string? type,
            string? status,
            string? since,
            int? limit,
            int? offset,
            [FromServices] IFingerprintService fingerprintService) =>
        {
            // Absent paging values default to 100 items from offset 0. An unparseable severity,
            // type or status becomes null, so "severity=bogus" lists all severities instead of
            // returning 400.
            var query = new FingerprintQuery
            {
                InterfaceId = interfaceId,
                Severity = ParseEnum<DeviationSeverity>(severity),
                Type = ParseEnum<DeviationType>(type),
                Status = ParseEnum<FingerprintStatus>(status),
                FromTime = ParseSinceTime(since),
                Limit = limit ?? 100,
                Offset = offset ?? 0
            };

            var fingerprints = await fingerprintService.GetFingerprintsAsync(query);
            var summaries = fingerprints.Select(ToSummary).ToList();

            // TotalCount is the size of the returned page, not the number of matches: limit 10
            // against 250 stored fingerprints gives TotalCount 10.
            var response = new DeviationListResponse
            {
                Items = summaries,
                TotalCount = summaries.Count
            };

            return Results.Ok(ApiResponse<DeviationListResponse>.Ok(response));
        })
        .WithName("ListDeviations")
        .WithSummary("List deviation fingerprints with optional filtering");

        group.MapGet("/loft/deviations/{key}", async (
            string key,
            [FromServices] IFingerprintRepository fingerprintRepo,
            [FromServices] IRemediationRepository remediationRepo) =>
        {
            // Looks up the fingerprint directly by key, so an unknown key returns 404.
            var fp = await fingerprintRepo.GetFingerprintAsync(key);

            if (fp is null)
            {
                return Results.NotFound(ApiResponse<DeviationDetailResponse>.Fail("NOT_FOUND", $"Deviation '{key}' not found."));
            }

            // An explicit remediation link on the fingerprint wins. If that id no longer resolves,
            // the summary stays null and the latest-for-fingerprint fallback is not tried.
            RemediationSummary? remSummary = null;
            if (fp.RemediationId is not null)
            {
                var rem = await remediationRepo.GetRemediationAsync(fp.RemediationId);
                if (rem is not null)
                    remSummary = ToRemediationSummary(rem);
            }
            else
            {
                // Without a stored link, the most recent remediation recorded for this fingerprint
                // key is shown. This can make Remediation non-null while the summary's
                // HasRemediation is false.
                var rem = await remediationRepo.GetLatestForFingerprintAsync(fp.FingerprintKey);
                if (rem is not null)
                    remSummary = ToRemediationSummary(rem);
            }

            var response = new DeviationDetailResponse
            {
                Fingerprint = ToSummary(fp),
                ExpectedPattern = fp.ExpectedPattern,
                ObservedPattern = fp.ObservedPattern,
                Remediation = remSummary
            };

            return Results.Ok(ApiResponse<DeviationDetailResponse>.Ok(response));
        })
        .WithName("GetDeviationByKey")
        .WithSummary("Get detailed deviation information");

        group.MapPost("/loft/deviations/{key}/suppress", async (
            string key,
            [FromServices] IFingerprintService fingerprintService,
            [FromServices] IFingerprintRepository fingerprintRepo) =>
        {
            // Uses the same keyed lookup as the detail endpoint, so only an unknown key gets 404.
            var fp = await fingerprintRepo.GetFingerprintAsync(key);

            if (fp is null)
            {
                return Results.NotFound(ApiResponse<bool>.Fail("NOT_FOUND", $"Deviation '{key}' not found."));
            }

            // The existence check goes through the repository, while the actual suppression is
            // delegated to the service by key.
            await fingerprintService.SuppressFingerprintAsync(key);
            return Results.Ok(ApiResponse<bool>.Ok(true));
        })
        .WithName("SuppressDeviation")
        .WithSummary("Suppress a deviation fingerprint");

        group.MapPost("/loft/deviations/{key}/reopen", async (
            string key,
            [FromServices] IFingerprintRepository fingerprintRepo) =>
        {
            var fp = await fingerprintRepo.GetFingerprintAsync(key);
            if (fp is null)
            {
                return Results.NotFound(ApiResponse<bool>.Fail("NOT_FOUND", $"Deviation '{key}' not found."));
            }

            // The record copy changes only Status and keeps counts, timestamps and the remediation
            // link. Any status, including Open, is accepted.
            var reopened = fp with { Status = FingerprintStatus.Open };
            // Writes straight through the repository rather than a service, saving the whole
            // copied record.
            await fingerprintRepo.SaveFingerprintAsync(reopened);
            return Results.Ok(ApiResponse<bool>.Ok(true));
        })
        .WithName("ReopenDeviation")
        .WithSummary("Reopen a suppressed or resolved deviation fingerprint");

        // Drift provenance + per-fingerprint occurrence trend
        group.MapGet("/loft/deviations/{key}/drift", async (
            string key,
            int? hours,
            [FromServices] IFingerprintRepository fingerprintRepo,
            [FromServices] IFieldShapeRepository fieldShapeRepo) =>
        {
            var fp = await fingerprintRepo.GetFingerprintAsync(key);
            if (fp is null)
            {
                return Results.NotFound(ApiResponse<DeviationDriftDetailResponse>.Fail(
                    "NOT_FOUND", $"Deviation '{key}' not found."));
            }

            // Clamps the requested window to 1..336 hours: absent gives 24, 0 or -5 gives 1, and
            // 1000 gives 336. The clamped value is echoed back as TrendWindowHours.
            var windowHours = Math.Clamp(hours ?? DefaultTrendWindowHours, 1, MaxTrendWindowHours);

            // The window start is not rounded to an hour boundary: at 10:30 UTC with 24 hours it
            // is 10:30 on the previous day.
            var since = DateTime.UtcNow.AddHours(-windowHours);

            // Provenance: every learned shape for this (interface, field leaf).
            var learned = await fieldShapeRepo.GetLeafHistoryAsync(fp.InterfaceId, fp.FieldPath);

            // Occurrence counts for this fingerprint only, one bucket per hour as returned by the
            // repository, from the window start onward.
            var buckets = await fingerprintRepo.GetOccurrenceTrendAsync(key, since);

            var response = new DeviationDriftDetailResponse
            {
                FingerprintKey = fp.FingerprintKey,
                InterfaceId = fp.InterfaceId,
                FieldPath = fp.FieldPath,
                ExpectedPattern = fp.ExpectedPattern,
                ObservedPattern = fp.ObservedPattern,
                LearnedShapes = learned.Select(ToProvenance).ToList(),
                Trend = buckets.Select(b => new DriftTrendBucket
                {
                    HourStartUtc = b.HourStartUtc,
                    Count = b.Count
                }).ToList(),
                TrendWindowHours = windowHours
            };

            return Results.Ok(ApiResponse<DeviationDriftDetailResponse>.Ok(response));
        })
        .WithName("GetDeviationDrift")
        .WithSummary("Get drift provenance and occurrence trend for the exact field a deviation flagged");

        // Baseline endpoints
        group.MapGet("/loft/baselines/{interfaceId}", async (
            string interfaceId,
            [FromServices] IBaselineService baselineService) =>
        {
            // Every failure from the service is reported as 404, whatever its underlying error.
            var result = await baselineService.GetBaselineAsync(interfaceId);
            if (result.IsFailure)
            {
                return Results.NotFound(ApiResponse<BaselineResponse>.Fail("NOT_FOUND", $"No baseline for interface '{interfaceId}'."));
            }

            var baseline = result.Value;
            var now = DateTime.UtcNow;
            // The bucket matching the current UTC time. When the baseline has none, CurrentBucket
            // is omitted from the response.
            var currentBucket = baseline.GetBucketForTimestamp(now);

            var response = new BaselineResponse
            {
                InterfaceId = baseline.InterfaceId,
                IsValid = baseline.IsValid,
                DataPointCount = baseline.DataPointCount,
                ComputedAt = baseline.ComputedAt,
                WindowStart = baseline.WindowStart,
                WindowEnd = baseline.WindowEnd,
                CurrentBucket = currentBucket is null ? null : new BaselineBucketSummary
                {
                    VolumeMean = currentBucket.VolumeMean,
                    VolumeStdDev = currentBucket.VolumeStdDev,
                    ErrorRateMean = currentBucket.ErrorRateMean,
                    ErrorRateStdDev = currentBucket.ErrorRateStdDev,
                    SampleCount = currentBucket.SampleCount
                }
            };

            return Results.Ok(ApiResponse<BaselineResponse>.Ok(response));
        })
        .WithName("GetInterfaceBaseline")
        .WithSummary("Get current baseline for an interface");

        group.MapPost("/loft/baselines/{interfaceId}/refresh", async (
            string interfaceId,
            [FromServices] IBaselineService baselineService,
            [FromServices] ILoftMetricsStore metricsStore) =>
        {
            // Recomputes from the last 7 days of hourly metrics for this one interface,
            // independent of the drift trend constants.
            var hourlyData = await metricsStore.GetHourlyMetricsAsync(TimeSpan.FromDays(7), interfaceId);
            var result = await baselineService.ComputeAndSaveBaselineAsync(interfaceId, hourlyData);

            if (result.IsFailure)
            {
                // Computation failure is returned with HTTP 200 and a COMPUTATION_FAILED envelope
                // carrying the service's error message, not a 4xx status.
                return Results.Ok(ApiResponse<BaselineResponse>.Fail("COMPUTATION_FAILED", result.Error.Message));
            }

            var baseline = result.Value;
            // Unlike the GET route, this response carries no CurrentBucket, only the baseline
            // header fields.
            var response = new BaselineResponse
            {
                InterfaceId = baseline.InterfaceId,
                IsValid = baseline.IsValid,
                DataPointCount = baseline.DataPointCount,
                ComputedAt = baseline.ComputedAt,
                WindowStart = baseline.WindowStart,
                WindowEnd = baseline.WindowEnd
            };

            return Results.Ok(ApiResponse<BaselineResponse>.Ok(response));
        })
        .WithName("RefreshBaseline")
        .WithSummary("Refresh baseline for an interface");

        // Remediation endpoints
        group.MapGet("/loft/remediations", async (
            string? interfaceId,
            bool? aiEnriched,
            string? since,
            int? limit,
            int? offset,
            [FromServices] IRemediationRepository remediationRepo) =>
        {
            // Defaults to 50 results per page, half the deviation list default. The aiEnriched
            // flag is passed on unchanged, null included.
            var query = new RemediationQuery
            {
                InterfaceId = interfaceId,
                AiEnriched = aiEnriched,
                FromTime = ParseSinceTime(since),
                Limit = limit ?? 50,
                Offset = offset ?? 0
            };

            var results = await remediationRepo.QueryRemediationsAsync(query);
            var summaries = results.Select(ToRemediationSummary).ToList();

            var response = new RemediationListResponse
            {
                Items = summaries,
                TotalCount = summaries.Count
            };

            return Results.Ok(ApiResponse<RemediationListResponse>.Ok(response));
        })
        .WithName("ListRemediations")
        .WithSummary("List remediation results");

        group.MapGet("/loft/remediations/{id}", async (
            string id,
            [FromServices] IRemediationRepository remediationRepo) =>
        {
            // Unlike the deviation detail route, this returns only the summary projection of the
            // remediation.
            var result = await remediationRepo.GetRemediationAsync(id);
            if (result is null)
            {
                return Results.NotFound(ApiResponse<RemediationSummary>.Fail("NOT_FOUND", $"Remediation '{id}' not found."));
            }

            return Results.Ok(ApiResponse<RemediationSummary>.Ok(ToRemediationSummary(result)));
        })
        .WithName("GetRemediationById")
        .WithSummary("Get a specific remediation result");

        // The request is bound from the body. The fingerprint must exist (404 otherwise), and the
        // service receives the full record plus a context built from the request's interface name,
        // vendor profile and message type.
        group.MapPost("/loft/remediations/generate", async (
            GenerateRemediationRequest request,
            [FromServices] IFingerprintRepository fingerprintRepo,
            [FromServices] IRemediationService remediationService) =>
        {
            var fp = await fingerprintRepo.GetFingerprintAsync(request.FingerprintKey);
            if (fp is null)
            {
                return Results.NotFound(ApiResponse<RemediationSummary>.Fail("NOT_FOUND", $"Fingerprint '{request.FingerprintKey}' not found."));
            }

            var context = new RemediationContext
            {
                InterfaceName = request.InterfaceName,
                VendorProfile = request.VendorProfile,
                MessageType = request.MessageType
            };

            var result = await remediationService.GenerateRemediationAsync(fp, context);

            if (result.IsFailure)
            {
                // Generation failure maps to 400 with the service's error message.
                return Results.BadRequest(ApiResponse<RemediationSummary>.Fail("REMEDIATION_FAILED", result.Error.Message));
            }

            return Results.Ok(ApiResponse<RemediationSummary>.Ok(ToRemediationSummary(result.Value)));
        })
        .WithName("GenerateRemediation")
        .WithSummary("Generate remediation for a deviation fingerprint");

        return group;
    }

    /// <summary>
    /// HasRemediation is derived only from an explicit RemediationId, so a remediation reachable
    /// only through the detail route's latest-for-fingerprint fallback still shows false here.
    /// </summary>
    private static DeviationSummary ToSummary(DeviationFingerprint fp) => new()
    {
        FingerprintKey = fp.FingerprintKey,
        InterfaceId = fp.InterfaceId,
        Type = fp.Type,
        Severity = fp.Severity,
        FieldPath = fp.FieldPath,
        Description = fp.Description,
        Status = fp.Status,
        OccurrenceCount = fp.OccurrenceCount,
        FirstSeenAt = fp.FirstSeenAt,
        LastSeenAt = fp.LastSeenAt,
        HasRemediation = fp.RemediationId is not null
    };

    /// <summary>
    /// Kind 'V' maps to the "value" lane and every other character maps to "pattern".
    /// </summary>
    private static FieldShapeProvenance ToProvenance(FieldShapeHistoryEntry e) => new()
    {
        MessageType = e.MessageType,
        Lane = e.Kind == 'V' ? "value" : "pattern",
        Token = e.Token,
        OccurrenceCount = e.OccurrenceCount,
        FirstSeen = e.FirstSeen,
        LastSeen = e.LastSeen
    };

    private static RemediationSummary ToRemediationSummary(RemediationResult r) => new()
    {
        RemediationId = r.RemediationId,
        Explanation = r.Explanation,
        LikelyRootCause = r.LikelyRootCause,
        RecommendedSteps = r.RecommendedSteps,
        Hl7SpecReferences = r.Hl7SpecReferences,
        Confidence = r.Confidence,
        AiEnriched = r.AiEnriched,
        GeneratedAt = r.GeneratedAt
    };

    /// <summary>
    /// Null or whitespace gives null. Otherwise Enum.TryParse is case-insensitive, so "high" and
    /// "HIGH" match the same member, and numeric text such as "2" is also accepted by TryParse. Any
    /// text that fails to parse gives null, not an error.
    /// </summary>
    private static T? ParseEnum<T>(string? value) where T : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return Enum.TryParse<T>(value, ignoreCase: true, out var result) ? result : null;
    }

    private static DateTime? ParseSinceTime(string? since)
    {
        if (string.IsNullOrWhiteSpace(since)) return null;
        // Support relative times like "1h", "24h", "7d"
        var trimmed = since.Trim().ToLowerInvariant();
        // The "h" suffix is checked before "d". "1.5h" yields now minus 90 minutes, and the number
        // is parsed in the invariant culture, so the decimal separator is always a dot. A bare "h"
        // leaves empty text, fails here and falls through.
        if (trimmed.EndsWith("h") && double.TryParse(trimmed[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hours))
            return DateTime.UtcNow.AddHours(-hours);
        // "7d" yields the current UTC time minus seven days. Fractions such as "0.5d" (12 hours)
        // are also accepted.
        if (trimmed.EndsWith("d") && double.TryParse(trimmed[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var days))
            return DateTime.UtcNow.AddDays(-days);
        // Try parsing as DateTime
        if (DateTime.TryParse(since, out var dt))
            return dt;
        // Text matching no format gives null, which removes the time filter rather than failing
        // the request. An absolute date is parsed from the untrimmed input with the current
        // culture and is returned without any conversion to UTC.
        return null;
    }
}
