using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Domain.Validation;
using Belrorex.Loft.Healing.Models;
using Belrorex.Loft.Healing.Rules;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Applies active healing rules to inbound messages before pipeline processing.
/// </summary>
public sealed class HealingRuleApplicator : IHealingRuleApplicator
{
    private readonly IHealingRuleRepository _repository;
    private readonly IMessageValidationService? _validationService;
    private readonly ILogger<HealingRuleApplicator> _logger;

    public HealingRuleApplicator(
        IHealingRuleRepository repository,
        ILogger<HealingRuleApplicator> logger,
        IMessageValidationService? validationService = null)
    {
        _repository = repository;
        _validationService = validationService;
        _logger = logger;
    }

    /// <summary>
    /// Rules run in the order the repository lists them, each seeing the output of the one before,
    /// so a later rule can depend on or undo an earlier change.
    /// </summary>
    public async Task<HealingApplicationResult> ApplyRulesAsync(
        string interfaceId, string messageId, string messageContent, CancellationToken ct = default)
    {
        var rules = await _repository.ListRulesAsync(interfaceId, HealingRuleState.Active, ct);
        // With no active rules the input is handed back unchanged and nothing is recorded.
        if (rules.Count == 0)
        {
            return new HealingApplicationResult
            {
                MessageContent = messageContent,
                WasHealed = false,
                AppliedRules = Array.Empty<AppliedRuleInfo>()
            };
        }

        var currentContent = messageContent;
        var appliedRules = new List<AppliedRuleInfo>();

        foreach (var rule in rules)
        {
            // An unrecognised rule type or a failed apply is logged and skipped; the message keeps
            // its current content and the remaining rules still run.
            var typedRule = CreateTypedRule(rule);
            if (typedRule is null)
            {
                _logger.LogWarning("Unknown rule type {RuleType} for rule {RuleId}", rule.RuleType, rule.Id);
                continue;
            }

            var result = typedRule.Apply(currentContent);
            if (result.IsFailure)
            {
                _logger.LogWarning("Rule {RuleId} failed to apply: {Error}", rule.Id, result.Error.Message);
                continue;
            }

            var transformedContent = result.Value;

            // Validate transformed message
            var validationPassed = await ValidateTransformedMessageAsync(transformedContent, ct);

            // Record the application
            var application = new RuleApplication
            {
                Id = Guid.NewGuid().ToString("N"),
                RuleId = rule.Id,
                MessageId = messageId,
                OriginalHash = ComputeHash(currentContent),
                TransformedHash = ComputeHash(transformedContent),
                AppliedAt = DateTime.UtcNow,
                ValidationPassed = validationPassed
            };

            // Each application is saved before the next rule runs, so an exception partway leaves
            // the earlier records stored.
            await _repository.SaveApplicationAsync(application, ct);

            appliedRules.Add(new AppliedRuleInfo
            {
                RuleId = rule.Id,
                RuleType = rule.RuleType,
                ValidationPassed = validationPassed
            });

            // Continue with the transformed content for subsequent rules
            currentContent = transformedContent;
        }

        return new HealingApplicationResult
        {
            MessageContent = currentContent,
            WasHealed = appliedRules.Count > 0,
            AppliedRules = appliedRules
        };
    }

    private static IHealingRule? CreateTypedRule(HealingRule rule)
    {
        // Type names are matched exactly and case-sensitively; any other value yields null and the
        // rule is skipped.
        return rule.RuleType switch
        {
            "FieldValueMap" => new FieldValueMapRule(rule.RuleDefinitionJson),
            "SegmentReorder" => new SegmentReorderRule(rule.RuleDefinitionJson),
            "FormatNormalization" => new FormatNormalizationRule(rule.RuleDefinitionJson),
            "FieldDefaultInjection" => new FieldDefaultInjectionRule(rule.RuleDefinitionJson),
            _ => null
        };
    }

    private async Task<bool> ValidateTransformedMessageAsync(string content, CancellationToken ct)
    {
        // Without a validation service every transformation counts as passing.
        if (_validationService is null)
            return true; // No validation service configured, skip validation

        try
        {
            var result = await _validationService.ValidateAsync(content, "hl7", null, ValidationMode.Live);
            return result.IsSuccess;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Validation of transformed message failed");
            return false;
        }
    }

    private static string ComputeHash(string content)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        // Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
