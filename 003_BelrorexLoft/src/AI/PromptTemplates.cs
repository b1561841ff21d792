/*
 * Builds the plain-text prompts sent to the Loft AI provider for triage, transformation, health
 * summary, deviation remediation, field fixes and upgrade analysis. Each method creates its own
 * StringBuilder and appends sections in a fixed order: a role or task line, then context data,
 * then an instruction block. Most methods close that block with a required reply format. The
 * methods share no state, so they can be called in any order. All interpolation passes
 * InvariantCulture, so numbers and dates render the same under any thread culture.
 */
using System.Text;
using Belrorex.Core.Domain.Validation;
using Belrorex.Loft.Intelligence;

namespace Belrorex.Loft.AI;

/// <summary>
/// Static prompt builders for Loft AI analysis tasks.
/// </summary>
public static class PromptTemplates
{
    /// <summary>
    /// The message content is written verbatim, and each issue gets its own numbered line. When
    /// recentSuccesses is null or empty, the whole section for it is left out.
    /// </summary>
    public static string BuildTriagePrompt(
        string messageContent,
        IReadOnlyList<ValidationIssue> errors,
        IReadOnlyList<string>? recentSuccesses = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are a healthcare integration expert analyzing a failing HL7/FHIR message.");
        sb.AppendLine();
        sb.AppendLine("## Failing Message");
        sb.AppendLine(messageContent);
        sb.AppendLine();
        sb.AppendLine("## Validation Errors");

        // Numbering starts at 1, so errors[0] is printed as "1. [<Severity>] <Location>:
        // <Message>". An empty list leaves the heading with no entries under it.
        for (var i = 0; i < errors.Count; i++)
        {
            var e = errors[i];
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{i + 1}. [{e.Severity}] {e.Location}: {e.Message}");
            // The bracketed detail is added when at least one side is set, and a missing side
            // prints as N/A. For example, ExpectedValue "F" with a null ActualValue gives
            // (Expected: 'F', Actual: 'N/A').
            if (e.ExpectedValue != null || e.ActualValue != null)
            {
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" (Expected: '{e.ExpectedValue ?? "N/A"}', Actual: '{e.ActualValue ?? "N/A"}')");
            }
            sb.AppendLine();
        }

        // The property pattern matches only a non-null list with at least one item, so null and
        // empty both skip the heading.
        if (recentSuccesses is { Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine("## Recent Successful Messages (same interface)");
            foreach (var success in recentSuccesses)
            {
                // A "---" line comes before every sample, so adjacent samples stay visibly
                // separate in the prompt.
                sb.AppendLine("---");
                sb.AppendLine(success);
            }
        }

        sb.AppendLine();
        // The reply is asked for as three labeled lines, with CONFIDENCE bounded to 0.0-1.0.
        sb.AppendLine("Analyze the root cause and suggest a fix. Respond in this format:");
        sb.AppendLine("ROOT_CAUSE: <one sentence>");
        sb.AppendLine("SUGGESTED_FIX: <one sentence>");
        sb.AppendLine("CONFIDENCE: <0.0-1.0>");

        return sb.ToString();
    }

    /// <summary>
    /// A null or empty engineType drops the engine line entirely. TransformationSuggester calls
    /// this method once with "Mirth Connect" and once with "Rhapsody".
    /// </summary>
    public static string BuildTransformationPrompt(
        string sourceField,
        string sourceFormat,
        string targetFormat,
        string? engineType = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Generate a transformation mapping for the following field format change.");
        sb.AppendLine();
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Source field: {sourceField}");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Current format: {sourceFormat}");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Target format: {targetFormat}");
        if (!string.IsNullOrEmpty(engineType))
        {
            // The parenthetical text is fixed, so with engineType "Rhapsody" the line reads
            // "Generate code for: Rhapsody (Mirth Connect JavaScript or Rhapsody)".
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Generate code for: {engineType} (Mirth Connect JavaScript or Rhapsody)");
        }
        sb.AppendLine();
        sb.AppendLine("Provide the transformation code.");

        return sb.ToString();
    }

    public static string BuildSummaryPrompt(
        int totalMessages,
        int totalErrors,
        int alertCount,
        IReadOnlyList<FailureCluster>? topErrors = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Generate a concise interface health summary for the past period.");
        sb.AppendLine();
        sb.AppendLine("Metrics:");
        // The cast to double comes before the division, so 30 errors out of 1200 messages gives
        // 2.5 instead of the integer result 0. With zero messages the rate is 0, which avoids a
        // division by zero.
        var errorRate = totalMessages > 0 ? (double)totalErrors / totalMessages * 100 : 0;
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"- Total messages processed: {totalMessages}");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"- Total errors: {totalErrors}");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"- Alert count: {alertCount}");
        // F1 rounds to one decimal place, so 2.5 prints as "2.5%" and 0 prints as "0.0%".
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"- Error rate: {errorRate:F1}%");

        // Clusters are listed in the order the caller supplies, and each Percentage is printed to
        // one decimal place.
        if (topErrors is { Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine("Top error clusters:");
            foreach (var cluster in topErrors)
            {
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"- {cluster.Field} ({cluster.ErrorType}): {cluster.Count} occurrences ({cluster.Percentage:F1}%)");
            }
        }

        sb.AppendLine();
        sb.AppendLine("Summarize the overall health status in 2-3 sentences.");

        return sb.ToString();
    }

    /// <summary>
    /// Builds a prompt for deviation remediation analysis.
    /// </summary>
    public static string BuildDeviationRemediationPrompt(
        DeviationFingerprint fingerprint,
        RemediationContext context,
        IReadOnlyList<string>? deidentifiedSamples = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are a senior healthcare integration engineer analyzing an HL7 interface deviation.");
        sb.AppendLine("A recurring pattern change has been detected. Provide a concise root cause analysis and fix guidance.");
        sb.AppendLine();
        sb.AppendLine("## Deviation Summary");
        // The ?? falls back to InterfaceId only when InterfaceName is null; an empty name is still
        // printed as empty.
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Interface: {context.InterfaceName ?? fingerprint.InterfaceId}");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Deviation type: {fingerprint.Type}");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Severity: {fingerprint.Severity}");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Field/segment: {fingerprint.FieldPath}");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Occurrences: {fingerprint.OccurrenceCount}");
        // A fixed 24-hour pattern is used, so the timestamp text does not depend on culture.
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"First seen: {fingerprint.FirstSeenAt:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Description: {fingerprint.Description}");

        // Each of these four optional lines is printed only when its value is non-empty; null and
        // "" are both skipped.
        if (!string.IsNullOrEmpty(fingerprint.ExpectedPattern))
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Expected pattern: {fingerprint.ExpectedPattern}");
        }
        if (!string.IsNullOrEmpty(fingerprint.ObservedPattern))
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Observed pattern: {fingerprint.ObservedPattern}");
        }
        if (!string.IsNullOrEmpty(context.VendorProfile))
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Vendor profile: {context.VendorProfile}");
        }
        if (!string.IsNullOrEmpty(context.MessageType))
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Message type: {context.MessageType}");
        }

        if (deidentifiedSamples is { Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine("## De-identified Sample Messages (PHI removed)");
            // Take(3) limits the output to the first three samples, so a list of ten adds only
            // three "---" blocks.
            foreach (var sample in deidentifiedSamples.Take(3))
            {
                sb.AppendLine("---");
                sb.AppendLine(sample);
            }
        }

        sb.AppendLine();
        sb.AppendLine("Analyze this deviation and respond in exactly this format:");
        sb.AppendLine("EXPLANATION: <one paragraph explaining what changed and why it matters>");
        sb.AppendLine("ROOT_CAUSE: <one sentence identifying the most likely root cause>");
        sb.AppendLine("FIX_STEPS: <numbered list of recommended fix steps>");
        // NONE is requested in place of a blank, so the HL7_REFS line always carries a value.
        sb.AppendLine("HL7_REFS: <comma-separated HL7 spec references, or NONE>");
        sb.AppendLine("CONFIDENCE: <0.0-1.0>");

        return sb.ToString();
    }

    /// <summary>
    /// Builds a prompt that asks the LLM for field-level fix suggestions given validation errors.
    /// The prompt combines raw message content with any algorithmic fixes already proposed.
    /// Response format: one line per fix with pipe-separated columns:
    /// FIELD_FIX: &lt;fieldPath&gt; | &lt;currentValue&gt; | &lt;recommendedValue&gt; | &lt;rationale&gt;
    /// </summary>
    public static string BuildFieldFixPrompt(
        string messageContent,
        IReadOnlyList<ValidationIssue> errors,
        IReadOnlyList<(string FieldPath, string CurrentValue, string RecommendedValue)>? algorithmicFixes = null)
    {
        // This prompt pairs with the response format in the doc comment: each suggestion comes
        // back as one FIELD_FIX line with four pipe-separated columns.
        var sb = new StringBuilder();
        sb.AppendLine("You are a healthcare integration expert. Analyze this HL7 message and its");
        sb.AppendLine("validation errors. For each error, suggest a specific field-level fix.");
        sb.AppendLine();
        sb.AppendLine("## Message");
        sb.AppendLine(messageContent);
        sb.AppendLine();
        sb.AppendLine("## Validation Errors");

        // The issues use the same numbered layout and N/A rule as the triage prompt.
        for (var i = 0; i < errors.Count; i++)
        {
            var e = errors[i];
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{i + 1}. [{e.Severity}] {e.Location}: {e.Message}");
            if (e.ExpectedValue != null || e.ActualValue != null)
            {
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" (Expected: '{e.ExpectedValue ?? "N/A"}', Actual: '{e.ActualValue ?? "N/A"}')");
            }
            sb.AppendLine();
        }

        // Each tuple is deconstructed into one line. For example, ("PID.8", "", "U") prints as "-
        // PID.8:  -> U", where the empty current value leaves a double space.
        if (algorithmicFixes is { Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine("## Already Identified Fixes (algorithmic)");
            foreach (var (fieldPath, current, recommended) in algorithmicFixes)
            {
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"- {fieldPath}: {current} -> {recommended}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Instructions");
        // Only fixes beyond the algorithmic list are requested, and NO_ADDITIONAL_FIXES is given
        // as the single reply when there are none.
        sb.AppendLine("For any ADDITIONAL fixes not already identified above, respond with one");
        sb.AppendLine("FIELD_FIX line per recommendation. Format:");
        sb.AppendLine();
        sb.AppendLine("FIELD_FIX: <fieldPath> | <currentValue> | <recommendedValue> | <rationale>");
        sb.AppendLine();
        sb.AppendLine("If you have no additional recommendations beyond the algorithmic ones,");
        sb.AppendLine("respond with: NO_ADDITIONAL_FIXES");
        sb.AppendLine();
        sb.AppendLine("Example:");
        // This example shows that an empty current value is still written as its own column
        // between two pipes.
        sb.AppendLine("FIELD_FIX: PID.8 | | U | Required field, Unknown is safe default when sex is not provided");
        sb.AppendLine("FIELD_FIX: MSH.9.2 | A01 | A04 | Trigger event should match registration context");

        return sb.ToString();
    }

    /// <summary>
    /// Both dictionaries are printed in their own enumeration order, one key and count per line,
    /// each indented two spaces. An empty dictionary leaves its heading with nothing beneath it.
    /// </summary>
    public static string BuildUpgradeAnalysisPrompt(
        IReadOnlyDictionary<string, int> beforePatterns,
        IReadOnlyDictionary<string, int> afterPatterns,
        DateTime changeTimestamp)
    {
        var sb = new StringBuilder();
        // The timestamp uses the same culture-independent 24-hour pattern as the deviation prompt.
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"A sudden change in error patterns was detected at {changeTimestamp:yyyy-MM-dd HH:mm:ss} UTC.");
        sb.AppendLine();
        sb.AppendLine("Before:");
        foreach (var (error, count) in beforePatterns)
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  {error}: {count}");
        }
        sb.AppendLine();
        sb.AppendLine("After:");
        foreach (var (error, count) in afterPatterns)
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  {error}: {count}");
        }
        sb.AppendLine();
        sb.AppendLine("Does this pattern suggest a vendor system upgrade? What fields were affected?");

        return sb.ToString();
    }
}
