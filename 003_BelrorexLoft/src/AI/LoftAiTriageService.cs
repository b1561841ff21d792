/*
 * Triages HL7 validation failures on one message by combining algorithmic analysis with optional
 * AI enrichment. TriageMessageAsync checks its input, gets transformation suggestions, feeds the
 * errors to the pattern analyzer, and builds a fallback root cause and fix. If the AI provider
 * reports that it is available, its line-based reply is parsed and any fields it supplies replace
 * the fallbacks; exceptions from that step are logged and the algorithmic values stay.
 * GenerateSummaryAsync also tries the AI first and otherwise builds a template from the error
 * rate, while AnalyzeFailurePatternsAsync passes error history straight to the analyzer.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Domain.Validation;
using Belrorex.Loft.Intelligence;

namespace Belrorex.Loft.AI;

/// <summary>
/// AI-assisted triage, pattern detection, and summary generation.
/// </summary>
public class LoftAiTriageService : ILoftAiTriageService
{
    private readonly IPatternAnalyzer _patternAnalyzer;
    private readonly ITransformationSuggester _transformationSuggester;
    private readonly IUpgradeDetector _upgradeDetector;
    /// <summary>
    /// Checked for availability before each AI request; after a successful triage call its
    /// LastUsage is read as that call's token usage.
    /// </summary>
    private readonly ILoftAiProvider _aiProvider;
    private readonly ILogger<LoftAiTriageService> _logger;

    public LoftAiTriageService(
        IPatternAnalyzer patternAnalyzer,
        ITransformationSuggester transformationSuggester,
        IUpgradeDetector upgradeDetector,
        ILoftAiProvider aiProvider,
        ILogger<LoftAiTriageService> logger)
    {
        _patternAnalyzer = patternAnalyzer;
        _transformationSuggester = transformationSuggester;
        _upgradeDetector = upgradeDetector;
        _aiProvider = aiProvider;
        _logger = logger;
    }

    public async Task<Result<TriageResult>> TriageMessageAsync(
        TriageRequest request,
        CancellationToken cancellationToken = default)
    {
        // Preconditions: blank or whitespace-only content is rejected before any analyzer or AI
        // work starts.
        if (string.IsNullOrWhiteSpace(request.MessageContent))
        {
            return Result<TriageResult>.Failure("Message content is required for triage.");
        }

        // An empty error list is rejected, so the helpers below always receive at least one error
        // from this path.
        if (request.ValidationErrors.Count == 0)
        {
            return Result<TriageResult>.Failure("At least one validation error is required for triage.");
        }

        // Suggestions are computed up front so the fallback fix and the returned suggestion list
        // exist whether or not the AI step runs.
        var suggestions = await _transformationSuggester.SuggestTransformationsAsync(
            request.ValidationErrors.ToList(),
            cancellationToken);

        // Each error is paired with the message content and the current UTC time, taken separately
        // per element, so the analyzer receives this request as one batch of near-simultaneous
        // failures.
        var timestampedErrors = request.ValidationErrors
            .Select(e => new TimestampedError
            {
                Timestamp = DateTime.UtcNow,
                Error = e,
                MessageContent = request.MessageContent
            })
            .ToList();

        var patterns = _patternAnalyzer.Analyze(timestampedErrors);

        // These algorithmic results are the defaults; the AI can only override them.
        var algorithmicRootCause = BuildAlgorithmicRootCause(patterns, request.ValidationErrors);
        var algorithmicFix = BuildAlgorithmicFix(suggestions, request.ValidationErrors);

        var aiAvailable = await _aiProvider.IsAvailableAsync(cancellationToken);

        var rootCause = algorithmicRootCause;
        var suggestedFix = algorithmicFix;
        var confidence = patterns.Confidence;
        var aiEnriched = false;
        TokenUsageRecord? tokenUsage = null;

        if (aiAvailable)
        {
            try
            {
                var prompt = PromptTemplates.BuildTriagePrompt(
                    request.MessageContent,
                    request.ValidationErrors.ToList(),
                    request.RecentSuccessfulMessages?.ToList());

                var aiResult = await _aiProvider.AnalyzeForTriageAsync(prompt, "triage", cancellationToken);

                // A non-success result is not logged; the defaults remain and aiEnriched stays
                // false.
                if (aiResult.IsSuccess)
                {
                    var parsed = ParseTriageResponse(aiResult.Value.Response);
                    // Fields are merged one by one, so a reply holding only "CONFIDENCE: 0.8"
                    // keeps the algorithmic root cause and fix but reports confidence 0.8. A
                    // present but blank ROOT_CAUSE line yields an empty string, which is not null
                    // and so does replace the default.
                    rootCause = parsed.RootCause ?? rootCause;
                    suggestedFix = parsed.SuggestedFix ?? suggestedFix;
                    confidence = parsed.Confidence ?? confidence;
                    aiEnriched = true;
                    tokenUsage = _aiProvider.LastUsage;
                }
            }
            catch (Exception ex)
            {
                // Any exception in prompt building, the AI call or parsing lands here, including
                // cancellation of that call, and the method still returns the algorithmic result.
                _logger.LogWarning(ex, "AI enrichment failed, using algorithmic analysis only");
            }
        }

        // Filter out suggestions with garbage formatStrings before returning
        var validSuggestions = suggestions
            .Where(s => !IsInvalidFormatString(s.SourceFormat) && !IsInvalidFormatString(s.TargetFormat))
            .OrderByDescending(s => Hl7FieldCriticality.IsCriticalRoot(s.SourceField) ? 1 : 0)
            .ToList();

        // OrderByDescending is a stable sort, so suggestions on critical root fields move first
        // and the rest keep the suggester's order.
        return Result<TriageResult>.Success(new TriageResult
        {
            RootCause = rootCause,
            SuggestedFix = suggestedFix,
            Confidence = confidence,
            TransformationSuggestions = validSuggestions,
            SimilarIssues = patterns.SystemicIssues,
            AiEnriched = aiEnriched,
            TokenUsage = tokenUsage
        });
    }

    public Task<Result<PatternAnalysis>> AnalyzeFailurePatternsAsync(
        PatternAnalysisRequest request,
        CancellationToken cancellationToken = default)
    {
        // Empty history returns a zero-confidence result without calling the analyzer.
        if (request.ErrorHistory.Count == 0)
        {
            return Task.FromResult(Result<PatternAnalysis>.Success(new PatternAnalysis
            {
                FailureClusters = Array.Empty<FailureCluster>(),
                SampleSize = 0,
                Confidence = 0
            }));
        }

        // The analyzer runs synchronously, so its result is only wrapped in a completed task.
        var analysis = _patternAnalyzer.Analyze(request.ErrorHistory);
        return Task.FromResult(Result<PatternAnalysis>.Success(analysis));
    }

    public async Task<Result<string>> GenerateSummaryAsync(
        SummaryRequest request,
        CancellationToken cancellationToken = default)
    {
        var aiAvailable = await _aiProvider.IsAvailableAsync(cancellationToken);

        if (aiAvailable)
        {
            var prompt = PromptTemplates.BuildSummaryPrompt(
                request.TotalMessages,
                request.TotalErrors,
                request.AlertCount,
                request.TopErrors?.ToList());

            // This call is not wrapped in a try block, so exceptions from the provider propagate
            // to the caller instead of falling back to the template.
            var aiResult = await _aiProvider.AnalyzeForTriageAsync(prompt, "summary", cancellationToken);
            if (aiResult.IsSuccess)
            {
                return Result<string>.Success(aiResult.Value.Response);
            }
        }

        // Error rate as a percentage; with zero messages it is 0 to avoid dividing by zero. For
        // example, 30 errors in 200 messages gives 15.0.
        var errorRate = request.TotalMessages > 0
            ? (double)request.TotalErrors / request.TotalMessages * 100
            : 0;
        // Below 10% is healthy, 10% up to but not including 50% is degraded, and 50% or more is
        // critical, so the 15.0 example above is degraded.
        var status = errorRate < 10 ? "healthy" : errorRate < 50 ? "degraded" : "critical";

        // F0 rounds the period, so a period of 36.6 hours prints as 37.
        return Result<string>.Success(
            $"Interface status: {status}. " +
            $"Processed {request.TotalMessages} messages with {request.TotalErrors} errors " +
            $"({errorRate:F1}% error rate) and {request.AlertCount} alerts " +
            $"over the past {request.TimePeriod.TotalHours:F0} hours.");
    }

    private static string BuildAlgorithmicRootCause(
        PatternAnalysis patterns,
        IReadOnlyList<ValidationIssue> errors)
    {
        // Critical routing fields sort ahead of all other fields, with count breaking ties.
        // First() is safe because at least one cluster exists here.
        if (patterns.FailureClusters.Count > 0)
        {
            // Prefer critical-routing-field clusters over higher-count non-critical clusters
            var topCluster = patterns.FailureClusters
                .OrderByDescending(c => Hl7FieldCriticality.IsCriticalRoot(c.Field) ? 1 : 0)
                .ThenByDescending(c => c.Count)
                .First();
            var totalErrors = patterns.FailureClusters.Sum(c => c.Count);

            // Wording follows the top cluster's count: 10 or more is systemic, 3 to 9 is repeated,
            // and fewer shows a single example. The percentage suffix shows the cluster's own
            // Percentage value.
            if (topCluster.Count >= 10)
            {
                var percentage = totalErrors >= 10 ? $" ({topCluster.Percentage:F0}% of errors)" : string.Empty;
                return $"Systemic failure in field {topCluster.Field}: " +
                       $"{topCluster.ErrorType} ({topCluster.Count} occurrences{percentage})";
            }

            if (topCluster.Count >= 3)
            {
                return $"Repeated failure in field {topCluster.Field} ({topCluster.Count} occurrences): {topCluster.ErrorType}";
            }

            // Uses the error type when the cluster carries no example messages.
            var exampleMessage = topCluster.ExampleMessages.Count > 0
                ? topCluster.ExampleMessages[0]
                : topCluster.ErrorType;
            return "Validation failure in field " + topCluster.Field + ": " + exampleMessage;
        }

        // With no clusters, the first raw error and its location describe the cause.
        if (errors.Count > 0)
        {
            return "Validation failure: " + errors[0].Message + " at " + errors[0].Location;
        }

        // Only reached when there are neither clusters nor errors, which TriageMessageAsync never
        // passes.
        return "Unknown root cause";
    }

    private static string BuildAlgorithmicFix(
        IReadOnlyList<TransformationSuggestion> suggestions,
        IReadOnlyList<ValidationIssue> errors)
    {
        // Prefer transformation suggestions on critical root fields.
        // Only emit transformation format strings if both are valid and non-empty.
        var orderedSuggestions = suggestions
            .OrderByDescending(s => Hl7FieldCriticality.IsCriticalRoot(s.SourceField) ? 1 : 0)
            .ToList();

        // The first suggestion, after the critical-first ordering, whose formats both pass the
        // check wins; suggestions with bad formats are skipped rather than ending the search.
        foreach (var first in orderedSuggestions)
        {
            if (IsInvalidFormatString(first.SourceFormat) || IsInvalidFormatString(first.TargetFormat))
            {
                continue;
            }
            return $"Transform {first.SourceField} from '{first.SourceFormat}' to '{first.TargetFormat}'";
        }

        // Fall back to validation-based suggestions, also preferring critical fields
        var orderedErrors = errors
            .OrderByDescending(e => Hl7FieldCriticality.IsCriticalRoot(e.Location ?? string.Empty) ? 1 : 0)
            .ToList();

        // For each error, the checks run in this order: missing segment, empty required field,
        // then the error's own suggestion. A REQ-001 message containing both "missing" and
        // "required" therefore gets the add-segment advice.
        foreach (var rootError in orderedErrors)
        {
            if (IsMissingSegmentError(rootError))
            {
                var segmentName = Hl7FieldCriticality.ExtractSegmentName(rootError.Location ?? string.Empty);
                return $"Add the {segmentName} segment to the message";
            }

            if (IsEmptyRequiredFieldError(rootError))
            {
                var field = rootError.Location ?? "the required field";
                return $"Populate {field} with a valid value";
            }

            if (rootError.Suggestion != null)
            {
                return rootError.Suggestion;
            }
        }

        return "Review validation errors and adjust message format to match receiver expectations.";
    }

    /// <summary>
    /// Treats a format as unusable when it is null, blank, or contains either of two marker phrases
    /// that show a value or message text instead of a format.
    /// </summary>
    private static bool IsInvalidFormatString(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return true;
        }

        if (s.Contains("Segment not found", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Format strings like "10T22:08:23 present at MSH" — actual value leaked into the format field
        if (s.Contains(" present at ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static bool IsMissingSegmentError(ValidationIssue error)
    {
        var ruleId = error.RuleId ?? string.Empty;
        var message = error.Message ?? string.Empty;

        // ORDER-001 is matched ignoring case, but REQ-001 is compared with exact case.
        return string.Equals(ruleId, "HL7-ORDER-001", StringComparison.OrdinalIgnoreCase)
            || (ruleId == "HL7-REQ-001" && (
                message.Contains("missing", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Segment not found", StringComparison.OrdinalIgnoreCase)
                || (error.ActualValue?.Contains("Segment not found", StringComparison.OrdinalIgnoreCase) ?? false)));
    }

    private static bool IsEmptyRequiredFieldError(ValidationIssue error)
    {
        var ruleId = error.RuleId ?? string.Empty;
        var message = error.Message ?? string.Empty;

        // Only REQ-001 qualifies, and only when the message mentions "empty" or "required" in any
        // case.
        return ruleId == "HL7-REQ-001"
            && (message.Contains("empty", StringComparison.OrdinalIgnoreCase)
                || message.Contains("required", StringComparison.OrdinalIgnoreCase));
    }

    private static (string? RootCause, string? SuggestedFix, double? Confidence) ParseTriageResponse(string response)
    {
        string? rootCause = null;
        string? suggestedFix = null;
        double? confidence = null;

        // Splitting on '\n' and then trimming also handles '\r\n' replies. Keys must start the
        // trimmed line and match in any case. If a key repeats, the last line wins.
        var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.StartsWith("ROOT_CAUSE:", StringComparison.OrdinalIgnoreCase))
            {
                rootCause = line.Substring("ROOT_CAUSE:".Length).Trim();
            }
            else if (line.StartsWith("SUGGESTED_FIX:", StringComparison.OrdinalIgnoreCase))
            {
                suggestedFix = line.Substring("SUGGESTED_FIX:".Length).Trim();
            }
            else if (line.StartsWith("CONFIDENCE:", StringComparison.OrdinalIgnoreCase))
            {
                // NumberStyles.Float accepts a sign and an exponent. The parsed value has no range
                // check, so "85" becomes 85, while "85%" fails to parse.
                var value = line.Substring("CONFIDENCE:".Length).Trim();
                // TryParse uses the invariant culture, so a value that is not a dotted decimal
                // leaves the confidence unset rather than failing.
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                {
                    confidence = parsed;
                }
            }
        }

        // Each key missing from the reply stays null, so the caller keeps its default for that
        // field.
        return (rootCause, suggestedFix, confidence);
    }
}
