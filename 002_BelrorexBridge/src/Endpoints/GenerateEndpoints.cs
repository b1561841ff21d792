using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Auth;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Loft.AI;
using Belrorex.Core.Domain.Validation;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core.Generation;
using Belrorex.Core.Generation.Types;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// Maps HTTP endpoints for the message generation bounded context.
/// </summary>
public static class GenerateEndpoints
{
    /// <summary>
    /// The same string names the recorded events and the free-tier cap below, so changing it
    /// changes both.
    /// </summary>
    public const string GenerateEventType = "message_generated";
    public const int FreeGenerateDailyCap = 100;

    public static RouteGroupBuilder MapGenerateEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/generate", async (
            GenerateRequest request,
            HttpResponse httpResponse,
            [FromServices] IMessageGenerationService generationService,
            [FromServices] Belrorex.Core.Application.Interfaces.VendorIntelligence.IVendorProfileService vendorProfiles,
            [FromServices] IUsageMeteringService metering) =>
        {
            // Adhoc and session modes are mutually
            // exclusive. Silently falling through to session mode would hide
            // a client bug, so fail fast with a structured envelope error.
            if (!string.IsNullOrEmpty(request.LockSessionName) &&
                request.LockedValues != null && request.LockedValues.Count > 0)
            {
                // Rejected before generation or metering, so an ambiguous request uses no quota.
                return Results.BadRequest(ApiResponse<IReadOnlyList<string>>.Fail(
                    "LOCK_MODE_AMBIGUOUS",
                    "Specify either lockSessionName or lockedValues, not both."));
            }

            var patientType = ParsePatientType(request.PatientType);
            var options = new GenerationOptions
            {
                Seed = request.Seed,
                Hl7Version = request.Hl7Version ?? "2.3",
                Hl7VersionExplicit = request.Hl7Version != null,
                Type = patientType,
                SegmentProbabilities = request.SegmentProbabilities is { Count: > 0 }
                    ? new Dictionary<string, double>(request.SegmentProbabilities)
                    : null,
                SegmentRepeatCounts = request.SegmentRepeatCounts is { Count: > 0 }
                    ? new Dictionary<string, int>(request.SegmentRepeatCounts)
                    : null,
                LockSessionName = !string.IsNullOrEmpty(request.LockSessionName) ? request.LockSessionName : null,
                AdhocLockedValues = request.LockedValues is { Count: > 0 }
                    ? request.LockedValues.Select(v => new AdhocLockedValue
                    {
                        FieldPath = v.FieldPath,
                        Value = v.Value,
                        DataType = v.DataType,
                    }).ToList()
                    : null,
            };

            // The vendor profile carries per-vendor defaults
            // (default ADT event, expected FT/OBX counts, density bias). Per-
            // request fields above take precedence over profile values
            // because ApplyProfile fills only fields the caller left unset.
            // Vendor is a single string combining the publisher and profile
            // name with a '.' (preferred) or '/' separator, mirroring the
            // /validate request shape.
            if (!string.IsNullOrWhiteSpace(request.Vendor))
            {
                // Count 2 splits at the first '.' or '/' only; a value with no separator leaves
                // the profile name null.
                var vendorParts = request.Vendor.Split(new[] { '.', '/' }, 2);
                var profile = vendorProfiles.GetProfile(
                    vendorParts[0],
                    vendorParts.Length > 1 ? vendorParts[1] : null);
                // An unknown vendor is ignored and the request-only options are used.
                if (profile is not null)
                    options = vendorProfiles.ApplyProfile(options, profile);
            }

            // Pin the effective seed (caller's, or a random
            // one if unspecified) and echo it back so a random draw that
            // surfaces a bad message can be reproduced exactly.
            var deterministic = GenerationDeterminism.ResolveRun(options);
            // The resolved options, not the original ones, drive generation, so the echoed seed is
            // the one actually used.
            var result = await generationService.GenerateSyntheticDataAsync(
                request.Standard, request.MessageType, request.Count, deterministic);
            if (result.IsSuccess)
            {
                // Seed and AsOf are dereferenced without a check, so ResolveRun must always fill
                // them. Invariant culture keeps header values the same on every server locale.
                httpResponse.Headers["X-Belrorex-Effective-Seed"] = deterministic.Seed!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Surface the determinism parameters that
                // shape the deterministic responses — the engine ruleset
                // version and the resolved clock. Engine version is the
                // core engine assembly's InformationalVersion, so SDK callers
                // can tell which Belrorex build produced their deterministic
                // outputs.
                httpResponse.Headers["X-Belrorex-Determinism-Version"] =
                    GenerationDeterminism.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
                httpResponse.Headers["X-Belrorex-As-Of"] =
                    deterministic.AsOf!.Value.ToUniversalTime()
                                             .ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                // Falls back to "dev" when the assembly has no informational version attribute.
                httpResponse.Headers["X-Belrorex-Engine-Version"] =
                    typeof(Belrorex.Core.Generation.GenerationRunManifest).Assembly
                                                                          .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                                                          ?.InformationalVersion
                    ?? "dev";
                // Metered by the number of messages returned, not request.Count, and only on
                // success, so failed runs do not count toward the daily cap.
                await metering.RecordEventAsync(GenerateEventType, result.Value.Count,
                    System.Text.Json.JsonSerializer.Serialize(new { messageType = request.MessageType }));
                return Results.Ok(ApiResponse<IReadOnlyList<string>>.Ok(result.Value));
            }
            else
            {
                return Results.BadRequest(ApiResponse<IReadOnlyList<string>>.Fail(result.Error.Code, result.Error.Message));
            }
        })
        .Produces<ApiResponse<IReadOnlyList<string>>>()
        .RequireFreeTierCap(GenerateEventType, FreeGenerateDailyCap);

        group.MapPost("/refine", async (
            RefineRequest request,
            [FromServices] IMessageValidationService validationService,
            [FromServices] Belrorex.Core.Application.Interfaces.VendorIntelligence.IVendorProfileService vendorProfileService,
            [FromServices] ILoftAiProvider aiProvider,
            [FromServices] IUsageMeteringService metering,
            CancellationToken cancellationToken) =>
        {
            // When a segment is supplied,
            // the AI works on that one segment instead of the whole
            // multi-megabyte message. Otherwise the model answers with the
            // full message and the context budget is exceeded.
            var wholeMessage = request.OriginalMessage ?? request.MessageContent ?? string.Empty;

            var segment = request.SegmentContent;
            var segmentIndex = request.SegmentIndex;
            // Both segment content and index are required; if either is missing the whole message
            // is refined.
            var usingSegment = !string.IsNullOrEmpty(segment) && segmentIndex.HasValue;

            if (usingSegment)
            {
                // "\r\n" is listed first so a CRLF counts as one terminator, e.g. "A\r\nB" gives 2
                // segments, not 3 with an empty one. These separators must match ReassembleMessage
                // or indices would point at different lines.
                var segments = wholeMessage.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                // A trailing terminator adds a final empty segment, so "MSH|...\r" has 2 segments
                // and index 1 is accepted here.
                if (segmentIndex!.Value < 0 || segmentIndex.Value >= segments.Length)
                {
                    return Results.BadRequest(ApiResponse<RefineResponse>.Fail(
                        "INVALID_PARAMETER",
                        $"segmentIndex {segmentIndex.Value} is out of range (the message has {segments.Length} segment(s), 0-{segments.Length - 1})."));
                }

                // The index must point at the segment the caller means — a stale
                // or mismatched index would make the reassembly below overwrite
                // an unrelated line.
                var target = segments[segmentIndex.Value].Trim();
                // Whitespace around either side is ignored but case is not, since the comparison
                // is ordinal.
                if (!string.Equals(target, segment!.Trim(), StringComparison.Ordinal))
                {
                    // The preview is capped at 20 characters to keep the error short.
                    var preview = target.Length > 20 ? target.Substring(0, 20) : target;
                    return Results.BadRequest(ApiResponse<RefineResponse>.Fail(
                        "INVALID_PARAMETER",
                        $"segmentContent does not match the segment at index {segmentIndex.Value} " +
                        $"(that line starts with '{preview}'). " +
                        "Confirm the index against explain_message's 0-based segment breakdown."));
                }
            }

            var targetLabel = usingSegment ? "segment" : "message";
            var currentTarget = usingSegment ? segment : wholeMessage;

            string prompt = $"You are a clinical HL7 expert.\n" +
                            $"Refine the following HL7 {targetLabel}:\n{currentTarget}\n\n" +
                            $"Instruction: {request.Prompt}\n\n" +
                            $"Return ONLY the updated {targetLabel}. " +
                            $"Do NOT wrap in markdown code blocks or add conversational text.";

            // First pass: Steering with AI
            var aiSteerResult = await aiProvider.AnalyzeForTriageAsync(prompt,
                "hl7_refinement",
                cancellationToken);

            if (aiSteerResult.IsFailure)
            {
                return Results.BadRequest(ApiResponse<RefineResponse>.Fail("AI_STEER_FAILED", aiSteerResult.Error.Message));
            }

            string currentMessage = CleanAiMessage(aiSteerResult.Value.Response);
            ValidationResult? lastValidationResult = null;
            int retryCount = 0;

            // Loop for validation and self-healing (up to 2 retries = 3 total attempts)
            while (retryCount < 3)
            {
                // A segment refine is spliced back into the whole message
                // before validation, so cross-segment checks see the context.
                var candidate = usingSegment
                    ? ReassembleMessage(wholeMessage, currentMessage, segmentIndex)
                    : currentMessage;

                // Validation sees the spliced whole message, but the heal prompt below sends only
                // currentMessage, so in segment mode the model is shown just the segment.
                var validationResult = await ValidateMessageInternal(candidate, request.Standard, request.VendorProfile, validationService, vendorProfileService);

                // A null result means the validation service itself failed; it counts as not
                // valid.
                if (validationResult != null && validationResult.IsValid)
                {
                    // Every refine is metered;
                    // retryCount tells an unaided steer (0) from one the
                    // self-healing retry loop had to repair.
                    await metering.RecordEventAsync("message_refined", 1,
                        System.Text.Json.JsonSerializer.Serialize(new { isValid = true, retryCount }));
                    return Results.Ok(ApiResponse<RefineResponse>.Ok(new RefineResponse
                    {
                        RefinedContent = candidate,
                        IsValid = true,
                        Errors = new List<string>(),
                        RetryCount = retryCount,
                    }));
                }

                lastValidationResult = validationResult;

                // retryCount runs 0, 1, 2: three validations and at most two heal calls. Breaking
                // here before healing means the loop never fetches an answer it will not validate.
                if (retryCount >= 2)
                {
                    break; // Give up and deliver best effort
                }

                // When validation failed outright there are no issues to report, so no heal is
                // requested and the same candidate is validated again on the next pass.
                if (lastValidationResult != null)
                {
                    // Prepare error report for the AI healer
                    var errorReport = string.Join("\n", lastValidationResult.Issues.Where(i => i.Severity == ValidationSeverity.Error).Select(i => $"-[{i.Location}] {i.Message}"));

                    string healPrompt = $"The HL7 {targetLabel} you updated is invalid.\n" +
                                        $"{(usingSegment ? "Segment" : "Message")}: {currentMessage}\n\n" +
                                        $"Validation Errors:\n{errorReport}\n\n" +
                                        $"Please correct the {targetLabel} to resolve all validation errors.\n" +
                                        $"Return ONLY the updated {targetLabel}. " +
                                        $"Do NOT wrap in markdown or add conversational text.";

                    var healResult = await aiProvider.AnalyzeForTriageAsync(healPrompt,
                        "hl7_healing",
                        cancellationToken);

                    // A failed heal call keeps the previous message and still uses up one retry.
                    if (healResult.IsSuccess)
                    {
                        currentMessage = CleanAiMessage(healResult.Value.Response);
                    }
                }

                retryCount++;
            }

            // Reassemble the whole message when the refine targeted one segment
            // — the message the caller holds is now whole again.
            var deliveredMessage = usingSegment
                ? ReassembleMessage(wholeMessage, currentMessage, segmentIndex)
                : currentMessage;

            // Return best-effort with validation errors so the frontend can be transparent
            var errorsList = lastValidationResult != null
                ? lastValidationResult.Issues.Where(i => i.Severity == ValidationSeverity.Error).Select(i => $"[{i.Location}] {i.Message}").ToList()
                : new List<string>();

            await metering.RecordEventAsync("message_refined", 1,
                System.Text.Json.JsonSerializer.Serialize(new { isValid = false, retryCount = 3 }));

            return Results.Ok(ApiResponse<RefineResponse>.Ok(new RefineResponse
            {
                RefinedContent = deliveredMessage,
                IsValid = false,
                Errors = errorsList,
                RetryCount = 3,
            }));
        })
        .Produces<ApiResponse<RefineResponse>>()
        // Refinement reaches the AI, so it
        // is gated. Capability, not tier — a future higher tier inherits the
        // gate by satisfying it.
        .RequireCapability("post:pro");

        return group;
    }

    /// <summary>
    /// Blank or unrecognised values fall back to Adult. Enum.TryParse also accepts numeric strings.
    /// </summary>
    private static PatientType ParsePatientType(string value)
    {
        if (!string.IsNullOrWhiteSpace(value) &&
            Enum.TryParse<PatientType>(value, ignoreCase: true, out var pt))
            return pt;
        return PatientType.Adult;
    }

    /// <summary>
    /// Strips code fences and blank lines, then keeps only lines shaped like segments: three
    /// uppercase letters followed by '|', e.g. "PID|1||..." stays and "Here is the message" is
    /// dropped. A name containing a digit does not match. If nothing matches, all remaining lines
    /// are kept.
    /// </summary>
    private static string CleanAiMessage(string response)
    {
        if (string.IsNullOrWhiteSpace(response)) return string.Empty;

        var lines = response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(l => l.Trim())
                            .Where(l => !l.StartsWith("```"))
                            .ToList();

        var hl7Segments = new List<string>();
        foreach (var line in lines)
        {
            if (line.Length >= 4 && line[3] == '|' &&
                char.IsUpper(line[0]) && char.IsUpper(line[1]) && char.IsUpper(line[2]))
            {
                hl7Segments.Add(line);
            }
        }

        // Segments are joined with "\r", the HL7 segment terminator.
        return string.Join("\r", hl7Segments.Count > 0 ? hl7Segments : lines);
    }

    /// <summary>
    /// Splices a refined segment back into the whole message at the segment's
    /// line position (0-based, as divided by the CR / LF / CRLF terminators the
    /// engine accepts). A caller that can't split a multi-megabyte message
    /// can't apply a whole-message answer safely; the server-side split is the
    /// one random whitespace can't disturb when the caller reassembles.
    /// </summary>
    private static string ReassembleMessage(string originalMessage, string modifiedSegment, int? segmentIndex)
    {
        // With no original message the segment alone becomes the result.
        if (string.IsNullOrEmpty(originalMessage)) return modifiedSegment;
        if (!segmentIndex.HasValue) return modifiedSegment;

        var separators = new[] { "\r\n", "\r", "\n" };
        var segments = originalMessage.Split(separators, StringSplitOptions.None);
        // An out-of-range index returns the original untouched rather than appending or dropping a
        // line.
        if (segmentIndex.Value < 0 || segmentIndex.Value >= segments.Length)
            return originalMessage; // bogus index: never corrupt the message

        segments[segmentIndex.Value] = modifiedSegment;
        // Joining with "\r" rewrites every CRLF or LF terminator in the original as CR, not just
        // the replaced line.
        return string.Join("\r", segments);
    }

    /// <summary>
    /// A profile that resolves replaces standard validation entirely. Otherwise the raw profile
    /// name is passed on to ValidateAsync, and a failed call yields null.
    /// </summary>
    private static async Task<ValidationResult?> ValidateMessageInternal(string message, string standard, string? profileName, IMessageValidationService validationService, Belrorex.Core.Application.Interfaces.VendorIntelligence.IVendorProfileService vendorProfileService)
    {
        if (!string.IsNullOrEmpty(profileName))
        {
            // Same split as /generate: only the first '.' or '/' separates, so "acme.adt/v2" gives
            // publisher "acme" and profile "adt/v2".
            var profileParts = profileName.Split(new[] { '.', '/' }, 2);
            var publisher = profileParts[0];
            string? profile = profileParts.Length > 1 ? profileParts[1] : null;

            var vendorProfile = vendorProfileService.GetProfile(publisher, profile);
            if (vendorProfile != null)
            {
                return vendorProfileService.ValidateAgainstProfile(message, vendorProfile);
            }
        }

        var result = await validationService.ValidateAsync(message, standard, profileName);

        return result.IsSuccess ? result.Value : null;
    }
}
