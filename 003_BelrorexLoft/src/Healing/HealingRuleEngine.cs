/*
 * Turns a detected deviation fingerprint into a proposed transform rule, or null when no rule can
 * be built. GenerateRuleAsync first rejects the types in the unhealable set, then picks a static
 * builder by deviation type. Each builder returns a rule type name, a JSON definition and a
 * description. Any other type, or a builder that returns a null type or JSON, yields null. The
 * logger is the only instance state, and results are wrapped in already-completed tasks without
 * reading the cancellation token.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Healing.Models;
using Belrorex.Loft.Intelligence;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Generates HealingRules from detected deviation fingerprints.
/// Maps deviation types to the appropriate transform rule schema.
/// Only generates rules for high-confidence deviation types that are safe to auto-heal.
/// </summary>
public sealed class HealingRuleEngine : IHealingRuleEngine
{
    // Deviation types that cannot produce safe, automatic healing rules.
    private static readonly HashSet<DeviationType> UnhealableTypes = new()
    {
        DeviationType.MissingSegment,   // Cannot synthesize a missing segment safely
        DeviationType.NewSegment,       // Structural, not field-level
        DeviationType.StatisticalAnomaly // Requires human judgment
    };

    /// <summary>
    /// Used only for debug and information messages; nothing else is kept between calls.
    /// </summary>
    private readonly ILogger<HealingRuleEngine> _logger;

    public HealingRuleEngine(ILogger<HealingRuleEngine> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Null means no rule, not an error: it is returned both for unhealable types and when a
    /// builder lacks the patterns it needs.
    /// </summary>
    public Task<HealingRule?> GenerateRuleAsync(
        DeviationFingerprint fingerprint,
        RemediationResult remediation,
        CancellationToken ct = default)
    {
        if (UnhealableTypes.Contains(fingerprint.Type))
        {
            _logger.LogDebug("Deviation type {Type} on {FieldPath} is not healable", fingerprint.Type, fingerprint.FieldPath);
            return Task.FromResult<HealingRule?>(null);
        }

        // Any deviation type that is neither matched here nor in the unhealable set falls to the
        // discard arm and produces the all-null tuple.
        var (ruleType, ruleJson, description) = fingerprint.Type switch
        {
            DeviationType.ValueSetChange => BuildFieldValueMapRule(fingerprint),
            DeviationType.FieldFormatChange => BuildFormatOrValueMapRule(fingerprint),
            DeviationType.SegmentReorder => BuildSegmentReorderRule(fingerprint),
            DeviationType.NewField => BuildFieldDefaultInjectionRule(fingerprint),
            _ => ((string?)null, (string?)null, (string?)null)
        };

        // Builders signal that they cannot build a rule by returning an all-null tuple; this check
        // catches that and also the discard arm.
        if (ruleType is null || ruleJson is null)
        {
            _logger.LogDebug("Could not generate rule for deviation type {Type}", fingerprint.Type);
            return Task.FromResult<HealingRule?>(null);
        }

        // Every generated rule starts as Proposed with priority 100; format "N" gives a 32-digit
        // hex id without hyphens, and the timestamp is UTC.
        var rule = new HealingRule
        {
            Id = Guid.NewGuid().ToString("N"),
            InterfaceId = fingerprint.InterfaceId,
            DeviationFingerprintKey = fingerprint.FingerprintKey,
            RuleType = ruleType,
            RuleDefinitionJson = ruleJson,
            State = HealingRuleState.Proposed,
            Priority = 100,
            Description = description ?? remediation.Explanation,
            CreatedAt = DateTime.UtcNow
        };

        _logger.LogInformation("Generated {RuleType} healing rule for {FieldPath} on interface {InterfaceId}",
            ruleType, fingerprint.FieldPath, fingerprint.InterfaceId);

        return Task.FromResult<HealingRule?>(rule);
    }

    private static (string ruleType, string ruleJson, string description) BuildFieldValueMapRule(DeviationFingerprint fp)
    {
        // Both patterns are required because the observed value becomes the map key and the
        // expected value becomes its target; if either is missing, the caller returns no rule.
        if (fp.ExpectedPattern is null || fp.ObservedPattern is null)
            return (null!, null!, null!);

        // Single-entry map from observed to expected, e.g. observed "X", expected "Y" serializes
        // as {"fieldPath":…,"mappings":{"X":"Y"}}.
        var valueMap = new Dictionary<string, string>
        {
            [fp.ObservedPattern] = fp.ExpectedPattern
        };
        var ruleJson = JsonSerializer.Serialize(new { fieldPath = fp.FieldPath, mappings = valueMap });
        return ("FieldValueMap", ruleJson, $"Remap {fp.FieldPath}: {fp.ObservedPattern} -> {fp.ExpectedPattern}");
    }

    private static (string ruleType, string ruleJson, string description) BuildFormatOrValueMapRule(DeviationFingerprint fp)
    {
        // For date fields, emit a format normalization rule rather than value map.
        if (IsDateField(fp.FieldPath))
        {
            // For date fields, the observed and expected patterns are ignored, and the target
            // format is always the fixed yyyyMMdd string.
            var ruleJson = JsonSerializer.Serialize(new
            {
                fieldPath = fp.FieldPath,
                normalizationType = "date",
                targetFormat = "yyyyMMdd"
            });
            return ("FormatNormalization", ruleJson, $"Normalize date format on {fp.FieldPath}");
        }

        // Non-date format changes fall back to value mapping, so they also need both patterns.
        return BuildFieldValueMapRule(fp);
    }

    private static (string ruleType, string ruleJson, string description) BuildSegmentReorderRule(DeviationFingerprint fp)
    {
        if (fp.ExpectedPattern is null)
            return (null!, null!, null!);

        // For example, "MSH, PID ,PV1" gives ["MSH","PID","PV1"]; empty entries are kept, so
        // "MSH,,PID" gives ["MSH","","PID"].
        var segmentOrder = fp.ExpectedPattern.Split(',', StringSplitOptions.TrimEntries);
        var ruleJson = JsonSerializer.Serialize(new { expectedOrder = segmentOrder });
        return ("SegmentReorder", ruleJson, $"Reorder segments to: {fp.ExpectedPattern}");
    }

    private static (string ruleType, string ruleJson, string description) BuildFieldDefaultInjectionRule(DeviationFingerprint fp)
    {
        // This builder always succeeds: a null observed pattern becomes an empty default, so
        // NewField deviations always yield a rule.
        var defaultValue = fp.ObservedPattern ?? string.Empty;
        var ruleJson = JsonSerializer.Serialize(new { fieldPath = fp.FieldPath, defaultValue });
        return ("FieldDefaultInjection", ruleJson, $"Inject default value on {fp.FieldPath} when empty");
    }

    /// <summary>
    /// The match ignores case, so "pid.7" counts, but it is otherwise exact, so a component path
    /// such as "PID.7.1" does not match.
    /// </summary>
    private static bool IsDateField(string fieldPath)
    {
        // Common HL7 date/datetime fields
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PID.7", "PID.29", "PID.30", "PV1.44", "PV1.45",
            "OBR.7", "OBR.8", "OBR.22", "OBX.14", "MSH.7",
            "EVN.2", "EVN.6", "TXA.4", "TXA.6", "TXA.7"
        }.Contains(fieldPath);
    }
}
