/*
 * Builds, stores and looks up remediation advice for HL7 interface deviations.
 * GenerateRemediationAsync first builds a template answer from the fingerprint's deviation type.
 * It may then send de-identified sample messages to the AI provider and overlay whichever fields
 * the reply fills in, and it saves the result it keeps through the repository. The AI step runs
 * only when the provider reports itself available and the per-interface rate limiter grants a
 * token, and sample messages pass through DeidentifyMessage before they reach a prompt. The reply
 * is read as keyed lines, and numbered step lists are split by ParseNumberedList.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Loft.AI;
using BelrorexAnalysisResult = Belrorex.Core.Domain.Intelligence.AnalysisResult;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Default implementation of <see cref="IRemediationService"/>.
/// Generates structured remediation for HL7 deviations using a two-tier strategy:
///   1. Algorithmic  — always runs; produces a fully populated <see cref="RemediationResult"/>
///                     from deviation metadata alone.
///   2. AI-enriched  — opt-in; if the AI provider is available and within rate limits, the
///                     algorithmic result is enriched with de-identified context from the LLM.
///
/// If the AI path fails for any reason, the algorithmic result is returned unchanged.
/// </summary>
public sealed class RemediationService : IRemediationService
{
    /// <summary>
    /// Serves as both the availability check and the call target; its LastUsage is read right after
    /// a successful call to fill TokenUsage on the enriched result.
    /// </summary>
    private readonly ILoftAiProvider _aiProvider;
    /// <summary>
    /// Grants AI calls per interface id; consulted only after the provider reports itself
    /// available.
    /// </summary>
    private readonly IRemediationRateLimiter _rateLimiter;
    /// <summary>
    /// Persists each generated result and serves the single and query lookups below.
    /// </summary>
    private readonly IRemediationRepository _repository;
    private readonly ILogger<RemediationService> _logger;

    public RemediationService(
        ILoftAiProvider aiProvider,
        IRemediationRateLimiter rateLimiter,
        IRemediationRepository repository,
        ILogger<RemediationService> logger)
    {
        _aiProvider = aiProvider;
        _rateLimiter = rateLimiter;
        _repository = repository;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<RemediationResult>> GenerateRemediationAsync(
        DeviationFingerprint fingerprint,
        RemediationContext context,
        CancellationToken ct = default)
    {
        try
        {
            // The template result is always built first, so it is the base the AI reply overlays
            // and the answer kept whenever enrichment returns null.
            var algorithmic = BuildAlgorithmicRemediation(fingerprint, context);
            // Returns null when the provider is unavailable, the rate limit is hit or the AI call
            // reports failure; an exception thrown inside it is not caught there and lands in the
            // catch below.
            var enriched = await TryEnrichWithAiAsync(fingerprint, context, algorithmic, ct);
            var final = enriched ?? algorithmic;

            // Saving happens before success is returned, so a repository error turns the whole
            // call into a Failure even though a result was built.
            await _repository.SaveRemediationAsync(final, ct);
            _logger.LogInformation(
                "Generated remediation {Id} for fingerprint {Key} (aiEnriched={AiEnriched})",
                final.RemediationId, final.FingerprintKey, final.AiEnriched);

            return Result<RemediationResult>.Success(final);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through ct, becomes a Failure carrying
            // ex.Message instead of being rethrown.
            _logger.LogError(ex, "Failed to generate remediation for fingerprint {Key}", fingerprint.FingerprintKey);
            return Result<RemediationResult>.Failure($"Remediation generation failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<RemediationResult>> GetRemediationAsync(string remediationId, CancellationToken ct = default)
    {
        var record = await _repository.GetRemediationAsync(remediationId, ct);
        // A null record from the repository maps to a Failure that names the requested id.
        return record is null
            ? Result<RemediationResult>.Failure($"Remediation '{remediationId}' not found.")
            : Result<RemediationResult>.Success(record);
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<RemediationResult>>> GetRemediationsAsync(RemediationQuery query, CancellationToken ct = default)
    {
        var results = await _repository.QueryRemediationsAsync(query, ct);
        // No null or emptiness check: whatever list the repository returns, an empty one included,
        // is wrapped as Success.
        return Result<IReadOnlyList<RemediationResult>>.Success(results);
    }

    // ── Algorithmic remediation (always populated) ─────────────────────────

    private static RemediationResult BuildAlgorithmicRemediation(
        DeviationFingerprint fingerprint,
        RemediationContext context)
    {
        // Format "N" gives 32 hex digits without hyphens; an AI-enriched copy keeps this same id.
        var id = Guid.NewGuid().ToString("N");

        // Each Build helper returns the same four-part tuple of explanation, root cause, steps and
        // references; a type not listed falls to the generic default, which has no references.
        var (explanation, rootCause, steps, refs) = fingerprint.Type switch
        {
            DeviationType.FieldFormatChange => BuildFieldFormatRemediation(fingerprint),
            DeviationType.SegmentReorder => BuildSegmentReorderRemediation(fingerprint),
            DeviationType.ValueSetChange => BuildValueSetRemediation(fingerprint),
            DeviationType.NewSegment => BuildNewSegmentRemediation(fingerprint),
            DeviationType.MissingSegment => BuildMissingSegmentRemediation(fingerprint),
            DeviationType.NewField => BuildNewFieldRemediation(fingerprint),
            DeviationType.StatisticalAnomaly => BuildStatisticalAnomalyRemediation(fingerprint),
            _ => (
                $"Deviation of type {fingerprint.Type} detected on {fingerprint.FieldPath}.",
                "Unknown deviation type — manual investigation required.",
                new[] { "Review interface logs for recent changes.", "Compare current and historical message samples." },
                Array.Empty<string>())
        };

        // Template results carry a fixed confidence of 0.6 and no token usage; the AI path can
        // only raise confidence above this floor.
        return new RemediationResult
        {
            RemediationId = id,
            FingerprintKey = fingerprint.FingerprintKey,
            InterfaceId = fingerprint.InterfaceId,
            Explanation = explanation,
            LikelyRootCause = rootCause,
            RecommendedSteps = steps,
            Hl7SpecReferences = refs,
            Confidence = 0.6,
            AiEnriched = false,
            GeneratedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Unlike the segment helpers, this one uses both ExpectedPattern and ObservedPattern, and
    /// picks references from the field path.
    /// </summary>
    private static (string, string, string[], string[]) BuildFieldFormatRemediation(DeviationFingerprint fp)
    {
        var field = fp.FieldPath;
        // Null patterns are replaced with generic wording so the explanation still reads as a full
        // sentence.
        var expected = fp.ExpectedPattern ?? "previous format";
        var observed = fp.ObservedPattern ?? "new format";

        // FirstSeenAt is printed as a yyyy-MM-dd date next to the occurrence count.
        var explanation =
            $"The format of {field} has changed from '{expected}' to '{observed}'. " +
            $"This deviation was observed {fp.OccurrenceCount} time(s) starting {fp.FirstSeenAt:yyyy-MM-dd}. " +
            "Field format changes typically indicate a vendor upgrade, configuration change, or EHR patch.";

        var rootCause = $"Vendor or EHR upgrade changed the encoding of {field}.";

        var steps = new[]
        {
            $"Review recent change logs or release notes for the sending system to identify when {field} format changed.",
            $"Compare a pre-change message against a post-change message to confirm the exact format difference.",
            $"Update any downstream Mirth Connect transformers, Rhapsody routes, or mapping scripts that parse {field}.",
            "Test the updated mapping with a representative sample of the new format.",
            "Coordinate with the sending vendor if the format change was unintentional."
        };

        var refs = new List<string>();
        // The checks are independent, so one path can collect several references. "PID.5" and
        // "OBX" are matched case-sensitively, while "name", "CX" and "CWE" match in any case.
        // Example: "OBX.5" yields only the CWE reference.
        if (field.Contains("PID.5") || field.Contains("name", StringComparison.OrdinalIgnoreCase))
            refs.Add("HL7 v2.5 §2A.86 XPN — Extended Person Name");
        if (field.Contains("PID.3") || field.Contains("CX", StringComparison.OrdinalIgnoreCase))
            refs.Add("HL7 v2.5 §2A.15 CX — Extended Composite ID with Check Digit");
        if (field.Contains("OBX") || field.Contains("CWE", StringComparison.OrdinalIgnoreCase))
            refs.Add("HL7 v2.5 §2A.13 CWE — Coded with Exceptions");
        // Guarantees at least one reference: "MSH.7" matches no check and gets "HL7 v2.5 — MSH.7
        // field definition".
        if (refs.Count == 0)
            refs.Add($"HL7 v2.5 — {field} field definition");

        return (explanation, rootCause, steps, refs.ToArray());
    }

    private static (string, string, string[], string[]) BuildSegmentReorderRemediation(DeviationFingerprint fp)
    {
        // FieldPath is used verbatim as the segment description in both the explanation and the
        // second step.
        var desc = fp.FieldPath;
        var explanation =
            $"The segment order in messages from this interface has changed — {desc} is now appearing in an unexpected position. " +
            $"Observed {fp.OccurrenceCount} time(s) since {fp.FirstSeenAt:yyyy-MM-dd}. " +
            "Segment ordering violations can cause downstream parsers to misidentify or skip segments.";

        var rootCause = "Vendor upgrade changed segment ordering in the output message structure.";

        var steps = new[]
        {
            "Identify the expected segment order from the HL7 specification for this message type.",
            $"Confirm the actual order of {desc} in a recent message sample.",
            "Update interface engine segment parsers (Mirth, Rhapsody, etc.) to handle variable segment ordering.",
            "If the reorder is unintentional, contact the sending system vendor with a sample message.",
            "Consider adding a reordering transformer if the downstream system requires a fixed segment order."
        };

        // One fixed reference is returned whatever segment moved.
        var refs = new[] { "HL7 v2.5 §2.5.2 — Message Segment" };
        return (explanation, rootCause, steps, refs);
    }

    private static (string, string, string[], string[]) BuildValueSetRemediation(DeviationFingerprint fp)
    {
        var field = fp.FieldPath;
        // As in the field format case, null patterns fall back to generic wording.
        var expected = fp.ExpectedPattern ?? "previous value set";
        var observed = fp.ObservedPattern ?? "new value set";

        var explanation =
            $"Field {field} is now populated with values outside the expected set. " +
            $"Expected values matching '{expected}', but observed '{observed}'. " +
            $"Occurred {fp.OccurrenceCount} time(s). " +
            "Value set changes often accompany code system migrations (e.g., ICD-9 to ICD-10, HL7 table updates).";

        var rootCause = $"The sending system migrated to a new value set or code system for {field}.";

        var steps = new[]
        {
            $"Review the HL7 standard table definition for {field} to understand the full allowed value set.",
            "Identify which new values are appearing and map them to your system's expected values.",
            "Update validation rules or lookup tables in your interface engine.",
            "Notify downstream systems if they maintain their own validation of this field.",
            "Document the new value mappings for future reference."
        };

        // Both references are always returned; the CE one is only worded as conditional.
        var refs = new[]
        {
            $"HL7 v2.5 — Table definition for {field}",
            "HL7 v2.5 §2A.8 CE — Coded Element (if applicable)"
        };

        return (explanation, rootCause, steps, refs);
    }

    private static (string, string, string[], string[]) BuildNewSegmentRemediation(DeviationFingerprint fp)
    {
        var segment = fp.FieldPath;
        // Only a three-character name starting with Z, in either case, counts as a Z-segment:
        // "ZPV" and "zpv" do, "ZPV1" and "PV1" do not. This one flag picks the explanation
        // sentence, root cause, step list and reference together.
        var isZ = segment.StartsWith("Z", StringComparison.OrdinalIgnoreCase) && segment.Length == 3;

        var explanation =
            $"A new segment '{segment}' is appearing in messages on this interface that was not previously observed. " +
            $"First seen {fp.FirstSeenAt:yyyy-MM-dd}, occurred {fp.OccurrenceCount} time(s). " +
            (isZ
                ? $"'{segment}' is a Z-segment (vendor-specific extension) and carries proprietary data."
                : $"'{segment}' is a standard HL7 segment that the sending system has begun populating.");

        var rootCause = isZ
            ? "The sending system added a vendor-specific Z-segment, typically after a system upgrade or configuration change."
            : $"The sending system has started populating the optional '{segment}' segment.";

        var steps = isZ
            ? new[]
            {
                $"Obtain the Z-segment specification from the sending system vendor to understand its structure and purpose.",
                $"Decide whether '{segment}' data needs to be consumed by downstream systems.",
                $"If consuming: add a segment parser for the Z-segment to your interface engine.",
                "If ignoring: confirm your parser handles unknown segments gracefully.",
                "Document the Z-segment definition in your interface specification."
            }
            : new[]
            {
                $"Review the HL7 specification for the '{segment}' segment definition.",
                $"Determine whether downstream systems need to consume the new '{segment}' data.",
                "Update interface engine routing rules and transformations as needed.",
                $"Test with a sample message that includes the new segment."
            };

        var refs = isZ
            ? new[] { "HL7 v2.5 §2.14 — Z-Segments (Local Extensions)" }
            : new[] { $"HL7 v2.5 — {segment} segment definition" };

        return (explanation, rootCause, steps, refs);
    }

    private static (string, string, string[], string[]) BuildMissingSegmentRemediation(DeviationFingerprint fp)
    {
        // FieldPath is treated as the segment name here.
        var segment = fp.FieldPath;
        var explanation =
            $"The '{segment}' segment, which was previously present, is now absent from messages on this interface. " +
            $"First detected {fp.FirstSeenAt:yyyy-MM-dd}, observed {fp.OccurrenceCount} time(s). " +
            "Missing required segments will cause downstream parse failures and may result in dropped or misrouted messages.";

        var rootCause =
            $"The sending system stopped populating the '{segment}' segment, likely due to a configuration change or upgrade.";

        // Steps for the required and the optional case are both listed, since the method does not
        // decide which applies.
        var steps = new[]
        {
            $"Verify whether '{segment}' is required by your interface specification or optional.",
            "Contact the sending system administrator to determine why the segment is missing.",
            "Review recent changes to the sending system (upgrades, configuration updates, profile changes).",
            $"If '{segment}' is required: reject affected messages and request a fix from the sending system.",
            $"If '{segment}' is optional: update your parser to handle its absence gracefully.",
            "Update interface documentation and conformance profiles to reflect the change."
        };

        var refs = new[] { $"HL7 v2.5 — {segment} segment definition and optionality" };
        return (explanation, rootCause, steps, refs);
    }

    private static (string, string, string[], string[]) BuildNewFieldRemediation(DeviationFingerprint fp)
    {
        var field = fp.FieldPath;
        var explanation =
            $"Field {field}, previously empty or absent, is now populated in messages from this interface. " +
            $"First seen {fp.FirstSeenAt:yyyy-MM-dd}, occurred {fp.OccurrenceCount} time(s). " +
            "New field population typically indicates the sending system is now providing additional data.";

        // The root cause names the field path; the references below point to its field definition.
        var rootCause = $"The sending system began populating {field}, likely after an upgrade or configuration change.";

        var steps = new[]
        {
            $"Review the HL7 specification for {field} to understand the data type and expected values.",
            "Determine whether downstream systems should consume or process the new data.",
            "Update integration mappings if the new data needs to flow to consuming systems.",
            "Consider whether validation rules need updating to accept the new values.",
            "Document the change in your interface specification."
        };

        var refs = new[] { $"HL7 v2.5 — {field} field definition" };
        return (explanation, rootCause, steps, refs);
    }

    private static (string, string, string[], string[]) BuildStatisticalAnomalyRemediation(DeviationFingerprint fp)
    {
        // No field path is used, so the text differs between fingerprints only in the first-seen
        // date and occurrence count.
        var explanation =
            $"Statistical anomaly detected on this interface: message volume or error rate " +
            $"has deviated significantly from the learned baseline. " +
            $"First detected {fp.FirstSeenAt:yyyy-MM-dd}, observed {fp.OccurrenceCount} time(s). " +
            "This may indicate interface downtime, processing backlog, or a sudden change in message volume.";

        var rootCause = "Interface volume or error rate deviated from the statistical baseline, indicating a systemic change.";

        var steps = new[]
        {
            "Check whether the sending or receiving system experienced downtime or maintenance during the anomaly window.",
            "Review the interface engine (Mirth, Rhapsody) queue depths and error logs.",
            "Verify that network connectivity between systems is stable.",
            "Check whether a batch job or bulk operation caused an intentional volume spike.",
            "If the anomaly is ongoing, alert the interface owner and escalate to the system administrator."
        };

        // No references are returned; on the AI path, a non-empty HL7_REFS list is the only way
        // this result gains any.
        return (explanation, rootCause, steps, Array.Empty<string>());
    }

    // ── AI enrichment (optional, rate-limited) ────────────────────────────

    private async Task<RemediationResult?> TryEnrichWithAiAsync(
        DeviationFingerprint fingerprint,
        RemediationContext context,
        RemediationResult algorithmic,
        CancellationToken ct)
    {
        // Availability is checked before the rate limiter, so an unavailable provider does not use
        // up a token for the interface.
        if (!await _aiProvider.IsAvailableAsync(ct))
        {
            _logger.LogDebug("AI provider unavailable — using algorithmic remediation for {Key}", fingerprint.FingerprintKey);
            return null;
        }

        // Tokens are counted per InterfaceId; once granted, a token is spent even if the AI call
        // below fails.
        if (!_rateLimiter.TryConsume(fingerprint.InterfaceId))
        {
            _logger.LogInformation("AI rate limit reached for interface '{InterfaceId}' — using algorithmic fallback", fingerprint.InterfaceId);
            return null;
        }

        // De-identify sample messages before sending to the LLM.
        var deidentified = context.SampleMessages
            .Take(3)
            .Select(DeidentifyMessage)
            .ToList();

        // Only the first three sample messages, each de-identified, are passed to the prompt
        // builder; later samples are never sent.
        var prompt = PromptTemplates.BuildDeviationRemediationPrompt(fingerprint, context, deidentified);
        var result = await _aiProvider.AnalyzeForTriageAsync(prompt, "deviation-remediation", ct);

        // A failed AI result yields null, so the caller keeps the template result.
        if (!result.IsSuccess)
        {
            _logger.LogWarning("AI remediation call failed for {Key}: {Error}", fingerprint.FingerprintKey, result.Error);
            return null;
        }

        // Each part comes back empty or zero when the reply lacks its key.
        var (explanation, rootCause, steps, refs, confidence) = ParseAiResponse(result.Value.Response);

        // Fields are overlaid one by one, and blank text or empty lists keep the template value. A
        // confidence above zero is floored at the template's 0.6, so 0.45 yields 0.6 and 0.85
        // stays 0.85, while 0 or a missing value keeps 0.6. AiEnriched is set to true even when
        // the reply filled nothing.
        return algorithmic with
        {
            Explanation = string.IsNullOrWhiteSpace(explanation) ? algorithmic.Explanation : explanation,
            LikelyRootCause = string.IsNullOrWhiteSpace(rootCause) ? algorithmic.LikelyRootCause : rootCause,
            RecommendedSteps = steps.Length > 0 ? steps : algorithmic.RecommendedSteps,
            Hl7SpecReferences = refs.Length > 0 ? refs : algorithmic.Hl7SpecReferences,
            Confidence = confidence > 0 ? Math.Max(confidence, algorithmic.Confidence) : algorithmic.Confidence,
            AiEnriched = true,
            TokenUsage = _aiProvider.LastUsage
        };
    }

    // ── De-identification ─────────────────────────────────────────────────

    private static readonly Regex MrnPattern = new(@"\bMRN[\w\-]{0,20}\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Matches 8–14 consecutive digits. In the context of HL7, this matches partial dates (YYMMDD, YYYYMMDD),
    // full datetimes (YYYYMMDDHHMMSS), and long numeric IDs — all of which are unsafe in an AI prompt.
    // Intentional high-recall approach: false positives (e.g., NPI-like numbers in free text) are acceptable
    // because the goal is privacy preservation, not perfect classification.
    private static readonly Regex DateLikePattern = new(@"\b\d{8,14}\b", RegexOptions.Compiled);

    /// <summary>
    /// Replaces PII-sensitive field values in PID, NK1 and GT1 segments with type-safe placeholders,
    /// redacts date-like digit runs in PID segments, and MRN-prefixed identifiers in all other segments.
    /// </summary>
    internal static string DeidentifyMessage(string message)
    {
        // Null and empty input are returned unchanged, so null stays null.
        if (string.IsNullOrEmpty(message))
            return message;

        // Split keeping line context
        var lines = message.Split(new[] { '\r', '\n' });
        // Every piece, including the empty piece between a \r\n pair, is appended with AppendLine,
        // so output lines end with Environment.NewLine whatever separator the input used.
        var sb = new StringBuilder();

        foreach (var line in lines)
        {
            // Segments are recognised by their first three characters in any case; fields[0] is
            // the segment name, so fields[n] is field n of the segment.
            if (line.StartsWith("PID", StringComparison.OrdinalIgnoreCase))
            {
                // Splitting on '|' without dropping empties keeps field positions: "PID|1||X"
                // gives fields[3] = "X". Each replacement below runs only when the line reaches
                // that index, so short lines are never padded with new fields.
                var fields = line.Split('|');
                // PID-3 (Identifier): may contain MRN — redact entirely
                if (fields.Length > 3) fields[3] = "[ID-REDACTED]";
                // PID-5 (Name): entirely redact
                if (fields.Length > 5) fields[5] = "[NAME-REDACTED]";
                // PID-7 (DOB): redact
                if (fields.Length > 7) fields[7] = "[DOB-REDACTED]";
                // Index 8 receives the same DOB placeholder as index 7.
                if (fields.Length > 8) fields[8] = "[DOB-REDACTED]";
                if (fields.Length > 11) fields[11] = "[PHONE-REDACTED]";
                if (fields.Length > 13) fields[13] = "[PHONE-REDACTED]";
                if (fields.Length > 14) fields[14] = "[PHONE-REDACTED]";
                // PID-18 (Account number): redact
                if (fields.Length > 18) fields[18] = "[ACCT-REDACTED]";

                // After rejoining, the digit-run pass covers the whole PID line, so an 8–14 digit
                // run left in any other field, such as "198001011230", becomes [DATE-REDACTED]. A
                // run of 15 or more digits has no word boundary inside the allowed length and
                // stays. The placeholders hold no digits, so they are untouched.
                var rebuilt = string.Join("|", fields);
                // Search for date-like patterns (any 8–14 digit run) to redact DOB if stored differently
                rebuilt = DateLikePattern.Replace(rebuilt, "[DATE-REDACTED]");
                sb.AppendLine(rebuilt);
            }
            else if (line.StartsWith("NK1", StringComparison.OrdinalIgnoreCase) ||
                     line.StartsWith("GT1", StringComparison.OrdinalIgnoreCase))
            {
                // NK1 and GT1 share the replacement of fields 2 and 5.
                var fields = line.Split('|');
                if (fields.Length > 2) fields[2] = "[NAME-REDACTED]";
                if (fields.Length > 5) fields[5] = "[PHONE-REDACTED]";
                // GT1 lines additionally have fields 3 and 6 replaced.
                if (line.StartsWith("GT1", StringComparison.OrdinalIgnoreCase))
                {
                    if (fields.Length > 3) fields[3] = "[NAME-REDACTED]";
                    if (fields.Length > 6) fields[6] = "[PHONE-REDACTED]";
                }
                // NK1 and GT1 lines get neither the digit-run pass nor the MRN pass; only the
                // listed indices change.
                sb.AppendLine(string.Join("|", fields));
            }
            else
            {
                // Generic: redact anything that looks like an MRN-prefixed identifier
                var redacted = MrnPattern.Replace(line, "[MRN-REDACTED]");
                // Every other segment, MSH included, is only scanned for MRN-prefixed tokens:
                // "MRN-00123" becomes [MRN-REDACTED]. The PID, NK1 and GT1 branches skip this
                // pass.
                sb.AppendLine(redacted);
            }
        }

        // TrimEnd drops the trailing line break that the last AppendLine added, along with any
        // other trailing whitespace.
        return sb.ToString().TrimEnd();
    }

    // ── AI response parsing ───────────────────────────────────────────────

    private static (string Explanation, string RootCause, string[] Steps, string[] Refs, double Confidence)
        ParseAiResponse(string responseText)
    {
        // A blank reply yields all-empty parts and zero confidence, so the overlay keeps every
        // template field.
        if (string.IsNullOrWhiteSpace(responseText))
            return (string.Empty, string.Empty, Array.Empty<string>(), Array.Empty<string>(), 0);

        // Each part starts empty, so a key the reply never mentions leaves its part empty.
        var explanation = string.Empty;
        var rootCause = string.Empty;
        var steps = Array.Empty<string>();
        var refs = Array.Empty<string>();
        double confidence = 0;

        // Each key must begin its own line. If a key appears more than once, the last occurrence
        // wins. Lines without a known key are ignored, except those following FIX_STEPS, which
        // are taken as its steps.
        var lines = responseText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Holds the FIX_STEPS text plus its continuation lines; the whole buffer is reparsed after
        // each line, so steps always reflect everything seen so far.
        var stepText = new StringBuilder();
        var inSteps = false;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // inSteps is cleared on every line and set again only by FIX_STEPS or a continuation
            // line. Any keyed line therefore ends step collection, and an unkeyed line after
            // another key is dropped.
            var wasInSteps = inSteps;
            inSteps = false;

            // Lines are trimmed before matching, and keys match in any case, so "  explanation:
            // Late ACK" gives "Late ACK".
            if (line.StartsWith("EXPLANATION:", StringComparison.OrdinalIgnoreCase))
                explanation = line["EXPLANATION:".Length..].Trim();
            else if (line.StartsWith("ROOT_CAUSE:", StringComparison.OrdinalIgnoreCase))
                rootCause = line["ROOT_CAUSE:".Length..].Trim();
            else if (line.StartsWith("FIX_STEPS:", StringComparison.OrdinalIgnoreCase))
            {
                inSteps = true;
                // A second FIX_STEPS key clears the earlier step text, so the last block wins.
                stepText.Clear().Append(line["FIX_STEPS:".Length..].Trim());
                steps = ParseNumberedList(stepText.ToString());
            }
            else if (line.StartsWith("HL7_REFS:", StringComparison.OrdinalIgnoreCase))
            {
                var refsText = line["HL7_REFS:".Length..].Trim();
                // NONE leaves refs as they were; otherwise "§2A.86, §2A.15" becomes two trimmed
                // entries, with empty entries dropped.
                if (!refsText.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                    refs = refsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
            else if (line.StartsWith("CONFIDENCE:", StringComparison.OrdinalIgnoreCase))
            {
                // The invariant culture accepts only '.' as the decimal point: "0.85" gives 0.85
                // and "1.5" is clamped to 1. "0,85" or "85%" fails to parse and leaves the
                // previous value.
                if (double.TryParse(line["CONFIDENCE:".Length..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var c))
                    confidence = Math.Clamp(c, 0, 1);
            }
            else if (wasInSteps)
            {
                inSteps = true;
                stepText.Append('\n').Append(line);
                // Example: "FIX_STEPS:" with nothing after it, then "1. Check", then "2. Update"
                // builds "\n1. Check\n2. Update", which parses to two steps.
                steps = ParseNumberedList(stepText.ToString());
            }
        }

        return (explanation, rootCause, steps, refs, confidence);
    }

    /// <summary>
    /// Splits step text into items by numbered lines. When no numbered line follows a break, it
    /// falls back to splitting on line breaks, trimming each piece and dropping empty ones.
    /// </summary>
    private static string[] ParseNumberedList(string text)
    {
        // Blank text yields an empty array, which the overlay treats as no steps.
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();

        // Split on lines that start with a number
        var parts = Regex.Split(text, @"\n\d+\.\s*", RegexOptions.None);
        // Splitting on a line break followed by a number and a dot turns "\n1. Check\n2. Update"
        // into ["", "Check", "Update"], and dropping blanks leaves two steps. Text written on the
        // FIX_STEPS line itself becomes the first part as written.
        if (parts.Length > 1)
            return parts.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();

        // Fall back to line-by-line split
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
