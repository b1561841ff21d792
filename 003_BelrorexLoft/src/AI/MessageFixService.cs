using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.AI;

/// <summary>
/// Field-level fix proposals: each issue that states both the expected and the actual value gives
/// an algorithmic fix; the AI provider, when available, is asked for further fixes with
/// <see cref="PromptTemplates.BuildFieldFixPrompt"/> and its <c>FIELD_FIX</c> lines are parsed.
/// A failed or unavailable provider leaves the algorithmic fixes.
/// </summary>
public sealed class MessageFixService : IMessageFixService
{
    private const string FixPrefix = "FIELD_FIX:";

    private readonly ILoftAiProvider _aiProvider;
    private readonly ILogger<MessageFixService> _logger;

    public MessageFixService(ILoftAiProvider aiProvider, ILogger<MessageFixService> logger)
    {
        _aiProvider = aiProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<FieldFix>>> SuggestFieldFixesAsync(
        string messageContent,
        IReadOnlyList<ValidationIssue> errors,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(messageContent))
            return Result<IReadOnlyList<FieldFix>>.Failure(Error.Validation("Message content is required for fix suggestions."));
        if (errors.Count == 0)
            return Result<IReadOnlyList<FieldFix>>.Failure(Error.Validation("At least one validation error is required for fix suggestions."));

        var fixes = errors
            .Where(e => !string.IsNullOrWhiteSpace(e.Location) && e.ExpectedValue is not null)
            .Select(e => new FieldFix
            {
                FieldPath = e.Location!,
                CurrentValue = e.ActualValue ?? string.Empty,
                RecommendedValue = e.ExpectedValue!,
                Rationale = e.Message,
            })
            .ToList();

        if (!await _aiProvider.IsAvailableAsync(cancellationToken))
            return Result<IReadOnlyList<FieldFix>>.Success(fixes);

        var prompt = PromptTemplates.BuildFieldFixPrompt(
            messageContent, errors, fixes.Select(f => (f.FieldPath, f.CurrentValue, f.RecommendedValue)).ToList());
        var answer = await _aiProvider.AnalyzeForTriageAsync(prompt, "field_fix", cancellationToken);
        if (answer.IsFailure)
        {
            _logger.LogDebug("AI field-fix suggestion failed: {Error}", answer.Error.Message);
            return Result<IReadOnlyList<FieldFix>>.Success(fixes);
        }

        foreach (var line in answer.Value.Response.Split('\n'))
        {
            var text = line.Trim();
            if (!text.StartsWith(FixPrefix, StringComparison.OrdinalIgnoreCase))
                continue;
            var columns = text[FixPrefix.Length..].Split('|');
            if (columns.Length < 3 || string.IsNullOrWhiteSpace(columns[0]) || string.IsNullOrWhiteSpace(columns[2]))
                continue;
            var path = columns[0].Trim();
            if (fixes.Any(f => string.Equals(f.FieldPath, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            fixes.Add(new FieldFix
            {
                FieldPath = path,
                CurrentValue = columns[1].Trim(),
                RecommendedValue = columns[2].Trim(),
                Rationale = columns.Length > 3 ? string.Join('|', columns[3..]).Trim() : null,
                AiSuggested = true,
            });
        }

        return Result<IReadOnlyList<FieldFix>>.Success(fixes);
    }
}
