/*
 * Turns three kinds of input into ClassifiedDeviation records that carry a type, severity, field
 * path and affected segment: validation issues from message checks, statistical baseline
 * deviations and field drift records. Classify walks the validation issues and maps each one by
 * rule identifier through ClassifyIssue, falling back to ClassifyByContent, and issues that
 * neither recognises are dropped. Severity for validation issues comes from the static segment
 * rules and Hl7FieldCriticality helpers. Drift severity prefers the injected
 * ClinicalPathCriticality and its per-standard catalogs. Observed values are reduced to a shape by
 * one shared normalizer, so repeats of a fault with different values produce the same observed
 * pattern.
 */
namespace Belrorex.Loft.Intelligence;

using Belrorex.Core.Domain.Validation;
using Belrorex.Loft.Intelligence.Shape;

public sealed class DeviationClassifier : IDeviationClassifier
{
    /// <summary>
    /// Segments whose absence or reordering is rated Critical. The comparer ignores case, so "pid"
    /// matches "PID".
    /// </summary>
    private static readonly HashSet<string> CriticalSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "MSH", "PID", "PV1", "OBR", "OBX",
    };

    /// <summary>
    /// Used only on the drift path, for the container lookup, container severity and per-standard
    /// catalogs. Validation issues never consult it.
    /// </summary>
    private readonly ClinicalPathCriticality _criticality;

    public DeviationClassifier(ClinicalPathCriticality? criticality = null)
    {
        // Without an argument, a ClinicalPathCriticality built with null is used, so _criticality
        // is never null afterwards.
        _criticality = criticality ?? new ClinicalPathCriticality(null);
    }

    /// <summary>
    /// Results keep the order of validationErrors. Issues for which ClassifyIssue returns null are
    /// left out, so the list can be shorter than the input, and an empty input gives an empty list.
    /// </summary>
    public IReadOnlyList<ClassifiedDeviation> Classify(
        string interfaceId,
        string messageContent,
        InterfaceBaseline baseline,
        IReadOnlyList<ValidationIssue> validationErrors)
    {
        var classified = new List<ClassifiedDeviation>();

        foreach (var error in validationErrors)
        {
            var deviation = ClassifyIssue(interfaceId, error);
            if (deviation is not null)
            {
                classified.Add(deviation);
            }
        }

        return classified;
    }

    public IReadOnlyList<ClassifiedDeviation> ClassifyFromBaselineDeviation(
        string interfaceId,
        BaselineDeviation baselineDeviation)
    {
        // Only the exact, case-sensitive string "Critical" maps to Critical. Any other value,
        // including "critical" or null, becomes Warning.
        var severity = baselineDeviation.Severity == "Critical"
            ? DeviationSeverity.Critical
            : DeviationSeverity.Warning;

        // Always a one-element list. Both patterns are rounded to one decimal in the current
        // culture; for example ExpectedMean 12.34 with StandardDeviation 2.56 gives "12.3 ± 2.6".
        return
        [
            new ClassifiedDeviation
            {
                InterfaceId = interfaceId,
                Type = DeviationType.StatisticalAnomaly,
                FieldPath = baselineDeviation.MetricName,
                Severity = severity,
                Description = BuildStatisticalDescription(baselineDeviation),
                ExpectedPattern = $"{baselineDeviation.ExpectedMean:F1} ± {baselineDeviation.StandardDeviation:F1}",
                ObservedPattern = baselineDeviation.ObservedValue.ToString("F1"),
                AffectedSegment = null,
            },
        ];
    }

    public ClassifiedDeviation ClassifyFromFieldDrift(string interfaceId, FieldDrift drift)
    {
        // NewValue and CodeSystemChange both become ValueSetChange, and PopulationDrop becomes
        // StatisticalAnomaly. Any kind not listed here falls back to FieldFormatChange.
        DeviationType type = drift.Kind switch
        {
            FieldDriftKind.PatternChange => DeviationType.FieldFormatChange,
            FieldDriftKind.NewValue or FieldDriftKind.CodeSystemChange => DeviationType.ValueSetChange,
            FieldDriftKind.NewField => DeviationType.NewField,
            FieldDriftKind.ContainerAdded => DeviationType.NewSegment,
            FieldDriftKind.ContainerMissing => DeviationType.MissingSegment,
            FieldDriftKind.ContainerReordered => DeviationType.SegmentReorder,
            FieldDriftKind.PopulationDrop => DeviationType.StatisticalAnomaly,
            _ => DeviationType.FieldFormatChange,
        };

        // The type is worked out first because AssessDriftSeverity passes it on to both the
        // container assessment and the field-path heuristic.
        return new ClassifiedDeviation
        {
            InterfaceId = interfaceId,
            Type = type,
            FieldPath = drift.FieldPath,
            Severity = AssessDriftSeverity(drift, type),
            Description = BuildDriftDescription(drift),
            ExpectedPattern = drift.ExpectedPattern,
            ObservedPattern = drift.ObservedPattern,
            AffectedSegment = _criticality.ContainerOf(drift.Standard, drift.FieldPath),
        };
    }

    // Container drift is assessed by the container; leaf drift uses the standard's catalog
    // when one exists, otherwise the field-path heuristic.
    private DeviationSeverity AssessDriftSeverity(FieldDrift drift, DeviationType type)
    {
        var isContainerDrift = drift.Kind is FieldDriftKind.ContainerAdded
            or FieldDriftKind.ContainerMissing
            or FieldDriftKind.ContainerReordered;

        if (isContainerDrift)
        {
            return _criticality.AssessContainer(drift.Standard, drift.FieldPath, type);
        }

        // AssessLeaf is reached only when the drift's standard has a catalog. Without one,
        // evaluation falls through to the heuristic below.
        if (_criticality.CatalogFor(drift.Standard) is not null)
        {
            return _criticality.AssessLeaf(drift.Standard, drift.FieldPath);
        }

        // The heuristic ignores drift.Standard and reads only the field path and the type.
        return AssessFieldSeverity(drift.FieldPath, type);
    }

    private static string BuildDriftDescription(FieldDrift drift)
    {
        // Patterns are inserted verbatim. The ContainerReordered text omits the field path and
        // shows the whole before-and-after order instead. Kinds not listed produce the generic
        // "<path> drifted".
        return drift.Kind switch
        {
            FieldDriftKind.PatternChange =>
                $"{drift.FieldPath} format changed: was [{drift.ExpectedPattern}], now [{drift.ObservedPattern}]",
            FieldDriftKind.NewValue =>
                $"{drift.FieldPath} produced a new value '{drift.ObservedPattern}' (known: {drift.ExpectedPattern})",
            FieldDriftKind.NewField =>
                $"{drift.FieldPath} appeared where it was not previously populated",
            FieldDriftKind.ContainerAdded =>
                $"{drift.FieldPath} appeared and was not part of this interface's learned structure",
            FieldDriftKind.ContainerMissing =>
                $"{drift.FieldPath} is absent — it was {drift.ExpectedPattern}",
            FieldDriftKind.ContainerReordered =>
                $"structure order changed: was [{drift.ExpectedPattern}], now [{drift.ObservedPattern}]",
            FieldDriftKind.CodeSystemChange =>
                $"{drift.FieldPath} switched code system signal: was {drift.ExpectedPattern}, now {drift.ObservedPattern} (partner {drift.Source})",
            FieldDriftKind.PopulationDrop =>
                $"{drift.FieldPath} population dropped for partner {drift.Source}: was {drift.ExpectedPattern}, now {drift.ObservedPattern}",
            _ => $"{drift.FieldPath} drifted",
        };
    }

    /// <summary>
    /// Rule groups are tested in a fixed order and the first match wins. Exact identifiers are
    /// compared case-sensitively, while prefixes ignore case. Null RuleId and Location become empty
    /// strings so StartsWith does not throw, and an empty rule ID falls through to the content
    /// fallback.
    /// </summary>
    private ClassifiedDeviation? ClassifyIssue(string interfaceId, ValidationIssue issue)
    {
        var ruleId = issue.RuleId ?? string.Empty;
        var location = issue.Location ?? string.Empty;

        // Missing required segment → MissingSegment.
        if (ruleId == "HL7-REQ-001" ||
            ruleId.StartsWith("PROFILE_MISSING_SEGMENT_", StringComparison.OrdinalIgnoreCase) ||
            ruleId.StartsWith("DIALECT_ZSEG_MISSING_", StringComparison.OrdinalIgnoreCase))
        {
            // The segment name taken from the location drives both the severity and
            // AffectedSegment.
            var segment = Hl7FieldCriticality.ExtractSegmentName(location);
            return new ClassifiedDeviation
            {
                InterfaceId = interfaceId,
                Type = DeviationType.MissingSegment,
                FieldPath = location,
                Severity = AssessMissingSegmentSeverity(segment),
                Description = issue.Message,
                ExpectedPattern = issue.ExpectedValue,
                ObservedPattern = ShapeOf(issue.ActualValue),
                AffectedSegment = segment,
            };
        }

        // Unexpected segment → NewSegment.
        if (ruleId.StartsWith("DIALECT_ZSEG_UNEXPECTED_", StringComparison.OrdinalIgnoreCase) ||
            ruleId.StartsWith("PROFILE_UNEXPECTED_SEGMENT_", StringComparison.OrdinalIgnoreCase))
        {
            var segment = Hl7FieldCriticality.ExtractSegmentName(location);
            return new ClassifiedDeviation
            {
                InterfaceId = interfaceId,
                Type = DeviationType.NewSegment,
                FieldPath = location,
                Severity = AssessNewSegmentSeverity(segment),
                Description = issue.Message,
                ExpectedPattern = issue.ExpectedValue,
                ObservedPattern = ShapeOf(issue.ActualValue),
                AffectedSegment = segment,
            };
        }

        // Segment ordering violations → SegmentReorder.
        if (ruleId == "HL7-ORDER-001" || ruleId == "HL7-ORDER-002" ||
            ruleId.StartsWith("DIALECT_SEGMENT_ORDER_", StringComparison.OrdinalIgnoreCase))
        {
            var segment = Hl7FieldCriticality.ExtractSegmentName(location);
            return new ClassifiedDeviation
            {
                InterfaceId = interfaceId,
                Type = DeviationType.SegmentReorder,
                FieldPath = location,
                Severity = AssessSegmentReorderSeverity(segment),
                Description = issue.Message,
                ExpectedPattern = issue.ExpectedValue,
                ObservedPattern = ShapeOf(issue.ActualValue),
                AffectedSegment = segment,
            };
        }

        // Invalid code / table mismatch → ValueSetChange.
        if (ruleId == "HL7-TABLE-001")
        {
            // Table mismatches get their severity from the field-path heuristic, not from the
            // segment rules.
            return new ClassifiedDeviation
            {
                InterfaceId = interfaceId,
                Type = DeviationType.ValueSetChange,
                FieldPath = location,
                Severity = AssessFieldSeverity(location, DeviationType.ValueSetChange),
                Description = issue.Message,
                ExpectedPattern = issue.ExpectedValue,
                ObservedPattern = ShapeOf(issue.ActualValue),
                AffectedSegment = Hl7FieldCriticality.ExtractSegmentName(location),
            };
        }

        // Format violations → FieldFormatChange.
        if (ruleId.StartsWith("HL7-FORMAT-", StringComparison.OrdinalIgnoreCase) ||
            ruleId.StartsWith("DIALECT_MRN_FORMAT_", StringComparison.OrdinalIgnoreCase) ||
            ruleId == "HL7-TS-001")
        {
            // Timestamp errors (HL7-TS-001) share the format branch, so they are classified as
            // FieldFormatChange.
            return new ClassifiedDeviation
            {
                InterfaceId = interfaceId,
                Type = DeviationType.FieldFormatChange,
                FieldPath = location,
                Severity = AssessFieldSeverity(location, DeviationType.FieldFormatChange),
                Description = issue.Message,
                ExpectedPattern = issue.ExpectedValue,
                ObservedPattern = ShapeOf(issue.ActualValue),
                AffectedSegment = Hl7FieldCriticality.ExtractSegmentName(location),
            };
        }

        // Fall back to content comparison for other validation errors.
        return ClassifyByContent(interfaceId, issue);
    }

    private ClassifiedDeviation? ClassifyByContent(string interfaceId, ValidationIssue issue)
    {
        var location = issue.Location ?? string.Empty;

        // An issue becomes a FieldFormatChange only when it carries both an expected and an actual
        // value. If either is null or empty, null is returned and Classify drops the issue.
        if (!string.IsNullOrEmpty(issue.ExpectedValue) && !string.IsNullOrEmpty(issue.ActualValue))
        {
            return new ClassifiedDeviation
            {
                InterfaceId = interfaceId,
                Type = DeviationType.FieldFormatChange,
                FieldPath = location,
                Severity = AssessFieldSeverity(location, DeviationType.FieldFormatChange),
                Description = issue.Message,
                ExpectedPattern = issue.ExpectedValue,
                ObservedPattern = ShapeOf(issue.ActualValue),
                AffectedSegment = Hl7FieldCriticality.ExtractSegmentName(location),
            };
        }

        return null;
    }

    /// <summary>
    /// One static normalizer is shared by every instance. ShapeOf passes null and empty values
    /// through unchanged without calling it.
    /// </summary>
    private static readonly ShapeValueNormalizer ValueShapes = new();

    /// <summary>
    /// The structural pattern of an observed value (digits and letters folded to runs), so the
    /// fingerprint recognises the same fault whatever value triggered it.
    /// </summary>
    private static string? ShapeOf(string? actualValue) =>
        string.IsNullOrEmpty(actualValue) ? actualValue : ValueShapes.Normalize(actualValue);

    private static DeviationSeverity AssessMissingSegmentSeverity(string segmentName)
    {
        // The critical list is checked before the Z prefix. For example, "OBX" gives Critical,
        // "ZPD" gives Info and "NK1" gives Warning.
        if (CriticalSegments.Contains(segmentName))
        {
            return DeviationSeverity.Critical;
        }

        if (segmentName.StartsWith("Z", StringComparison.OrdinalIgnoreCase))
        {
            return DeviationSeverity.Info;
        }

        return DeviationSeverity.Warning;
    }

    private static DeviationSeverity AssessNewSegmentSeverity(string segmentName)
    {
        // An unexpected segment is never Critical. A surprise "PID" is rated Warning, and any
        // Z-segment is rated Info.
        if (segmentName.StartsWith("Z", StringComparison.OrdinalIgnoreCase))
        {
            return DeviationSeverity.Info;
        }

        return DeviationSeverity.Warning;
    }

    private static DeviationSeverity AssessSegmentReorderSeverity(string segmentName)
    {
        // There is no Z-prefix rule here, so a reordered Z-segment is rated Warning rather than
        // Info.
        if (CriticalSegments.Contains(segmentName))
        {
            return DeviationSeverity.Critical;
        }

        return DeviationSeverity.Warning;
    }

    private static DeviationSeverity AssessFieldSeverity(string fieldPath, DeviationType deviationType)
    {
        // Root checks from Hl7FieldCriticality run first and override every segment-based rule
        // below.
        if (Hl7FieldCriticality.IsCriticalRoot(fieldPath))
        {
            return DeviationSeverity.Critical;
        }

        if (Hl7FieldCriticality.IsWarningRoot(fieldPath))
        {
            return DeviationSeverity.Warning;
        }

        // The segment is the text before the first dot, or the whole path if there is no dot. For
        // example, "ZPD.3" gives "ZPD" and therefore Info. An empty path gives an empty segment,
        // which ends in Warning.
        var segment = fieldPath.Split('.')[0];

        if (deviationType == DeviationType.MissingSegment && CriticalSegments.Contains(segment))
        {
            return DeviationSeverity.Critical;
        }

        if (segment.StartsWith("Z", StringComparison.OrdinalIgnoreCase))
        {
            return DeviationSeverity.Info;
        }

        return DeviationSeverity.Warning;
    }

    private static string BuildStatisticalDescription(BaselineDeviation deviation)
    {
        // With MetricName "msgRate", Direction "above", ObservedValue 45, ExpectedMean 30 and
        // ZScore 3, the text reads "msgRate is above baseline: observed=45.0, expected=30.0
        // (Z=3.0)".
        return
            $"{deviation.MetricName} is {deviation.Direction} baseline: " +
            $"observed={deviation.ObservedValue:F1}, expected={deviation.ExpectedMean:F1} " +
            $"(Z={deviation.ZScore:F1})";
    }
}
