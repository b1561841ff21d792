/*
 * Turns validation issues that carry both an expected and an actual value into transformation
 * suggestions. When the AI provider reports itself available, each suggestion is then enriched
 * with a Mirth Connect snippet and a Rhapsody snippet. SuggestTransformationsAsync builds the base
 * list and decides whether enrichment happens at all. EnrichWithAiSnippetsAsync makes its two
 * provider calls one after the other and returns an updated copy. A failed or throwing call leaves
 * that snippet null and does not drop the suggestion.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.AI;

/// <summary>
/// Generates transformation suggestions by analyzing format mismatches in validation issues,
/// enriched with AI-generated Mirth/Rhapsody transformation snippets when available.
/// </summary>
public class TransformationSuggester : ITransformationSuggester
{
    private readonly ILoftAiProvider _aiProvider;
    private readonly ILogger<TransformationSuggester> _logger;

    public TransformationSuggester(
        ILoftAiProvider aiProvider,
        ILogger<TransformationSuggester>? logger = null)
    {
        _aiProvider = aiProvider;
        // A null logger is replaced with the no-op instance, so later logging calls need no null
        // checks.
        _logger = logger ?? NullLogger<TransformationSuggester>.Instance;
    }

    public async Task<IReadOnlyList<TransformationSuggestion>> SuggestTransformationsAsync(
        IReadOnlyList<ValidationIssue> issues,
        CancellationToken cancellationToken = default)
    {
        // Build base suggestions from issues that have format mismatches
        var mismatchIssues = issues
            .Where(i => !string.IsNullOrEmpty(i.ExpectedValue) && !string.IsNullOrEmpty(i.ActualValue))
            .ToList();

        // When no issue has both values, an empty array is returned and the AI provider is never
        // contacted.
        if (mismatchIssues.Count == 0)
        {
            return Array.Empty<TransformationSuggestion>();
        }

        // ActualValue becomes the source format and ExpectedValue the target. Both are known to be
        // non-empty because of the filter above.
        var suggestions = mismatchIssues.Select(issue => new TransformationSuggestion
        {
            SourceField = issue.Location,
            SourceFormat = issue.ActualValue!,
            TargetFormat = issue.ExpectedValue!,
            Explanation = $"Field {issue.Location} has format '{issue.ActualValue}' but expected '{issue.ExpectedValue}'. {issue.Message}"
        }).ToList();

        // Enrich with AI if available
        if (!await _aiProvider.IsAvailableAsync(cancellationToken))
        {
            _logger.LogDebug("AI not available, returning algorithmic suggestions only");
            return suggestions;
        }

        var enriched = new List<TransformationSuggestion>(suggestions.Count);
        foreach (var suggestion in suggestions)
        {
            // On cancellation the loop stops and returns only the suggestions enriched so far, so
            // the result can be shorter than the base list.
            if (cancellationToken.IsCancellationRequested) { break; }

            var enrichedSuggestion = await EnrichWithAiSnippetsAsync(suggestion, cancellationToken);
            enriched.Add(enrichedSuggestion);
        }

        return enriched;
    }

    private async Task<TransformationSuggestion> EnrichWithAiSnippetsAsync(
        TransformationSuggestion suggestion,
        CancellationToken cancellationToken)
    {
        string? mirthSnippet = null;
        string? rhapsodySnippet = null;

        try
        {
            // Generate Mirth JavaScript snippet
            var mirthPrompt = PromptTemplates.BuildTransformationPrompt(
                suggestion.SourceField,
                suggestion.SourceFormat,
                suggestion.TargetFormat,
                engineType: "Mirth Connect");

            var mirthResult = await _aiProvider.AnalyzeForTriageAsync(mirthPrompt, "transformation", cancellationToken);
            // A non-success result leaves mirthSnippet null, and the Rhapsody request is still
            // made.
            if (mirthResult.IsSuccess)
            {
                mirthSnippet = mirthResult.Value!.Response;
            }

            // Generate Rhapsody snippet
            var rhapsodyPrompt = PromptTemplates.BuildTransformationPrompt(
                suggestion.SourceField,
                suggestion.SourceFormat,
                suggestion.TargetFormat,
                engineType: "Rhapsody");

            var rhapsodyResult = await _aiProvider.AnalyzeForTriageAsync(rhapsodyPrompt, "transformation", cancellationToken);
            if (rhapsodyResult.IsSuccess)
            {
                rhapsodySnippet = rhapsodyResult.Value!.Response;
            }
        }
        catch (Exception ex)
        {
            // Every exception lands here, including cancellation exceptions. A Mirth snippet
            // obtained before a later failure is kept.
            _logger.LogWarning(ex, "AI enrichment failed for field {Field}", suggestion.SourceField);
        }

        // The with expression returns a copy carrying both snippets, either of which may be null.
        // The incoming suggestion is not modified.
        return suggestion with
        {
            MirthTransformSnippet = mirthSnippet,
            RhapsodyTransformSnippet = rhapsodySnippet,
        };
    }
}
