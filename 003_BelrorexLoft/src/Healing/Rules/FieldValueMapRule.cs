/*
 * Healing rule that rewrites one HL7 field through a lookup table: a value found among the keys is
 * replaced with its mapped value, and anything else is left as it is.
 */
using System.Text.Json;
using Belrorex.Core;

namespace Belrorex.Loft.Healing.Rules;

public sealed class FieldValueMapRule : IHealingRule
{
    private readonly string _fieldPath;
    private readonly Dictionary<string, string> _mappings;

    public string RuleType => "FieldValueMap";

    public FieldValueMapRule(string definitionJson)
    {
        var doc = JsonDocument.Parse(definitionJson);
        _fieldPath = doc.RootElement.GetProperty("fieldPath").GetString()!;
        // Keys compare case-insensitively, so with a mapping from m to M, the values m and M both
        // become M. A repeated JSON key keeps its last value.
        _mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var mappingsEl = doc.RootElement.GetProperty("mappings");
        foreach (var prop in mappingsEl.EnumerateObject())
        {
            _mappings[prop.Name] = prop.Value.GetString()!;
        }
    }

    public FieldValueMapRule(string fieldPath, Dictionary<string, string> mappings)
    {
        _fieldPath = fieldPath;
        // Copying with the case-insensitive comparer throws if the given dictionary has keys that
        // differ only by case.
        _mappings = new Dictionary<string, string>(mappings, StringComparer.OrdinalIgnoreCase);
    }

    public Result<string> Apply(string messageContent)
    {
        var currentValue = HL7MessageManipulator.GetField(messageContent, _fieldPath);
        if (currentValue is null)
            return Result<string>.Success(messageContent);

        if (_mappings.TryGetValue(currentValue, out var mappedValue))
        {
            var result = HL7MessageManipulator.SetField(messageContent, _fieldPath, mappedValue);
            return Result<string>.Success(result);
        }

        return Result<string>.Success(messageContent);
    }

    public string ToDefinitionJson() => JsonSerializer.Serialize(new { fieldPath = _fieldPath, mappings = _mappings });
}
