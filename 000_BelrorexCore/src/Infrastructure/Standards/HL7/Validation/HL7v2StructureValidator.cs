using System.Text.RegularExpressions;
using Belrorex.Core.Domain.Standards.HL7;
using Belrorex.Core.Domain.Validation;

namespace Belrorex.Core.Infrastructure.Standards.HL7.Validation;

/// <summary>
/// Checks an HL7 v2 message against the reference definitions: the segments its structure
/// requires and allows, their order and repetition, required fields, data type formats, lengths
/// and table values.
/// </summary>
public sealed class HL7v2StructureValidator
{
    private static readonly Regex Numeric = new(@"^[+-]?(\d+(\.\d*)?|\.\d+)$", RegexOptions.Compiled);
    private static readonly Regex SequenceId = new(@"^\d+$", RegexOptions.Compiled);
    private static readonly Regex Date = new(@"^\d{4}((0[1-9]|1[0-2])(0[1-9]|[12]\d|3[01])?)?$", RegexOptions.Compiled);
    private static readonly Regex Time = new(@"^([01]\d|2[0-3])([0-5]\d([0-5]\d(\.\d{1,4})?)?)?([+-]\d{4})?$", RegexOptions.Compiled);
    private static readonly Regex DateTime = new(
        @"^\d{4}((0[1-9]|1[0-2])((0[1-9]|[12]\d|3[01])(([01]\d|2[0-3])([0-5]\d([0-5]\d(\.\d{1,4})?)?)?)?)?)?([+-]\d{4})?$",
        RegexOptions.Compiled);

    private readonly HL7ReferenceData _data;

    public HL7v2StructureValidator(HL7ReferenceData data) => _data = data;

    /// <summary>
    /// Validates <paramref name="text"/>. Breaches of format (data types, order, repetition,
    /// unexpected segments) are errors under Conformance and Strict and warnings otherwise; a
    /// missing required segment or field is always an error.
    /// </summary>
    public IReadOnlyList<ValidationIssue> Validate(string text, ValidationMode mode)
    {
        var issues = new List<ValidationIssue>();
        if (!HL7v2Message.TryParse(text, out var message, out var parseError))
        {
            issues.Add(Issue("MSH", ValidationSeverity.Error, parseError!, "HL7-PARSE-001",
                "A message beginning with MSH", text.Length > 20 ? text[..20] : text));
            return issues;
        }

        var strict = mode is ValidationMode.Conformance or ValidationMode.Strict;
        var formatSeverity = strict ? ValidationSeverity.Error : ValidationSeverity.Warning;

        var version = message!.Version;
        if (version is not null && !_data.IsVersionSupported(version))
        {
            issues.Add(Issue("MSH.12", ValidationSeverity.Warning,
                $"HL7 version '{version}' has no reference definitions here; the shared definitions are used.",
                "HL7-VER-001", string.Join(", ", _data.Versions), version));
        }

        var structure = _data.FindMessage(message.MessageTypeField);
        if (string.IsNullOrEmpty(message.MessageType))
        {
            issues.Add(Issue("MSH.9", ValidationSeverity.Error, "Required field MSH.9 (Message Type) is empty.",
                "HL7-REQ-001", "a message type such as ADT^A01", "(empty)"));
        }
        else if (structure is null)
        {
            issues.Add(Issue("MSH.9", ValidationSeverity.Warning,
                $"Message type '{message.MessageType}' has no structure definition; segment checks are skipped.",
                "HL7-MSG-001", null, message.MessageType));
        }
        else
        {
            CheckStructure(message, structure, formatSeverity, issues);
        }

        foreach (var segment in message.Segments)
        {
            if (_data.FindSegment(segment.Name) is { } definition)
                CheckFields(message, segment, definition, formatSeverity, issues);
        }

        return issues;
    }

    private static void CheckStructure(
        HL7v2Message message, HL7TriggerEvent structure, ValidationSeverity formatSeverity, List<ValidationIssue> issues)
    {
        var groups = structure.Segments.Where(s => s.IsGroup).ToDictionary(s => s.SegmentCode, StringComparer.Ordinal);
        var leaves = structure.Segments.Where(s => !s.IsGroup).ToList();
        var known = leaves.Select(s => s.SegmentCode).ToHashSet(StringComparer.Ordinal);

        foreach (var leaf in leaves.GroupBy(s => s.SegmentCode).Select(g => g.First()))
        {
            var count = message.GetSegments(leaf.SegmentCode).Count();
            if (count == 0 && IsRequired(leaf, groups))
            {
                issues.Add(Issue(leaf.SegmentCode, ValidationSeverity.Error,
                    $"Required segment {leaf.SegmentCode} ({leaf.SegmentDesc}) is missing from {structure.Code}.",
                    "HL7-REQ-001", "present", "Segment not found"));
            }
            else if (count > 1 && !CanRepeat(leaf, groups, leaves))
            {
                issues.Add(Issue(leaf.SegmentCode, formatSeverity,
                    $"Segment {leaf.SegmentCode} appears {count} times but {structure.Code} allows it once.",
                    "HL7-SEG-002", "1", count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        foreach (var name in message.Segments.Select(s => s.Name).Distinct(StringComparer.Ordinal))
        {
            // Z-segments are local extensions every structure may carry.
            if (known.Contains(name) || name.StartsWith('Z')) continue;
            issues.Add(Issue(name, formatSeverity,
                $"Segment {name} is not part of {structure.Code}.",
                "HL7-SEG-001", string.Join(", ", known), name));
        }

        // Top-level segments must keep the structure's order; grouped segments may cycle.
        var topLevel = leaves.Where(s => s.GroupPath is null).Select((s, i) => (s.SegmentCode, i))
            .GroupBy(p => p.SegmentCode).ToDictionary(g => g.Key, g => g.First().i, StringComparer.Ordinal);
        var lastIndex = -1;
        string? lastName = null;
        foreach (var segment in message.Segments)
        {
            if (!topLevel.TryGetValue(segment.Name, out var index)) continue;
            if (index < lastIndex)
            {
                issues.Add(Issue(segment.Name, formatSeverity,
                    $"Segment {segment.Name} comes after {lastName}, but {structure.Code} places it before.",
                    "HL7-ORDER-001", $"{segment.Name} before {lastName}", $"{segment.Name} after {lastName}"));
            }
            else
            {
                lastIndex = index;
                lastName = segment.Name;
            }
        }
    }

    /// <summary>Required when the segment and every group it sits in are required.</summary>
    internal static bool IsRequired(HL7MessageSegment leaf, Dictionary<string, HL7MessageSegment> groups)
    {
        if (leaf.Optionality != "R") return false;
        if (leaf.GroupPath is null) return true;
        return leaf.GroupPath.Split('/').All(g => groups.TryGetValue(g, out var group) && group.Optionality == "R");
    }

    /// <summary>May repeat when it repeats itself, sits in a repeating group, or stands in the structure twice.</summary>
    private static bool CanRepeat(HL7MessageSegment leaf, Dictionary<string, HL7MessageSegment> groups, List<HL7MessageSegment> leaves)
    {
        if (leaf.Repeatability == "Y") return true;
        if (leaves.Count(l => l.SegmentCode == leaf.SegmentCode) > 1) return true;
        return leaf.GroupPath is not null
            && leaf.GroupPath.Split('/').Any(g => groups.TryGetValue(g, out var group) && group.Repeatability == "Y");
    }

    private void CheckFields(
        HL7v2Message message, HL7v2Segment segment, HL7SegmentDefinition definition,
        ValidationSeverity formatSeverity, List<ValidationIssue> issues)
    {
        foreach (var field in definition.Fields)
        {
            var location = $"{segment.Name}.{field.Position}";
            var raw = segment.GetField(field.Position);
            if (raw.Length == 0 || raw == "\"\"")
            {
                if (field.Optionality == "R")
                {
                    issues.Add(Issue(location, ValidationSeverity.Error,
                        $"Required field {location} ({field.Name}) is empty.",
                        "HL7-REQ-001", "a value", "(empty)",
                        $"Populate {location} ({field.Name})."));
                }
                continue;
            }

            // MSH-1 and MSH-2 hold the separators themselves.
            if (segment.Name == "MSH" && field.Position <= 2) continue;

            var repetitions = message.Repetitions(raw);
            if (repetitions.Length > 1 && field.Repeatability != "Y")
            {
                issues.Add(Issue(location, ValidationSeverity.Warning,
                    $"Field {location} ({field.Name}) repeats but is not repeatable.",
                    "HL7-REPEAT-001", "1 repetition", $"{repetitions.Length} repetitions"));
            }

            var dataType = field.DataType == "VARIES" ? ValueTypeOf(segment) : field.DataType;
            foreach (var repetition in repetitions)
            {
                if (field.Length > 0 && repetition.Length > field.Length)
                {
                    issues.Add(Issue(location, ValidationSeverity.Warning,
                        $"Field {location} ({field.Name}) is {repetition.Length} characters long; the maximum is {field.Length}.",
                        "HL7-LENGTH-001", $"at most {field.Length} characters", repetition.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }

                if (dataType is not null && CheckValue(message, repetition, dataType, location, 0) is { } problem)
                {
                    issues.Add(Issue(problem.Location, formatSeverity,
                        $"{problem.Location} ({field.Name}) is not a valid {problem.DataType}: '{problem.Value}'.",
                        problem.DataType is "TS" or "DTM" ? "HL7-TS-001" : $"HL7-FORMAT-{problem.DataType}",
                        problem.Expected, problem.Value));
                }
            }

            if (field.TableId is { } tableId && _data.FindTable(tableId) is { } table)
            {
                var code = message.Components(repetitions[0])[0];
                if (code.Length > 0 && !table.Values.Any(v => string.Equals(v.Code, code, StringComparison.Ordinal)))
                {
                    issues.Add(Issue(location, ValidationSeverity.Warning,
                        $"{location} ({field.Name}) holds '{code}', which is not in HL7 table {tableId:D4} ({table.Name}).",
                        "HL7-TABLE-001", string.Join(", ", table.Values.Select(v => v.Code)), code));
                }
            }
        }
    }

    /// <summary>OBX-5's data type is named by OBX-2.</summary>
    private static string? ValueTypeOf(HL7v2Segment segment)
    {
        var type = segment.GetField(2);
        return type.Length == 0 ? null : type;
    }

    private sealed record Problem(string Location, string DataType, string Value, string Expected);

    /// <summary>Checks a value (or a component, at depth 1) against its data type; null when it fits.</summary>
    private Problem? CheckValue(HL7v2Message message, string value, string dataType, string location, int depth)
    {
        if (value.Length == 0) return null;
        var expected = dataType switch
        {
            "NM" => Numeric.IsMatch(value) ? null : "a number",
            "SI" => SequenceId.IsMatch(value) ? null : "a non-negative integer",
            "DT" => Date.IsMatch(value) ? null : "YYYY[MM[DD]]",
            "TM" => Time.IsMatch(value) ? null : "HH[MM[SS[.SSSS]]][+/-ZZZZ]",
            "DTM" => DateTime.IsMatch(value) ? null : "YYYY[MM[DD[HH[MM[SS[.SSSS]]]]]][+/-ZZZZ]",
            _ => null,
        };
        if (expected is not null) return new Problem(location, dataType, value, expected);

        var definition = _data.FindDataType(dataType);
        if (definition is null || definition.Components.Count == 0 || depth > 1) return null;

        // Components split on '^'; the components of a component on '&'.
        var parts = depth == 0 ? value.Split(message.ComponentSeparator) : value.Split(message.SubcomponentSeparator);
        foreach (var component in definition.Components)
        {
            if (component.Position > parts.Length) break;
            var problem = CheckValue(message, parts[component.Position - 1], component.DataType,
                $"{location}.{component.Position}", depth + 1);
            // A bad time inside a TS is reported against the field itself, as a TS.
            if (problem is not null)
                return dataType == "TS" && component.Position == 1 ? problem with { DataType = "TS", Location = location } : problem;
        }

        return null;
    }

    private static ValidationIssue Issue(
        string location, ValidationSeverity severity, string message, string ruleId,
        string? expected, string? actual, string? suggestion = null) => new()
    {
        Location = location,
        Severity = severity,
        Message = message,
        RuleId = ruleId,
        ExpectedValue = expected,
        ActualValue = actual,
        Suggestion = suggestion,
    };
}
