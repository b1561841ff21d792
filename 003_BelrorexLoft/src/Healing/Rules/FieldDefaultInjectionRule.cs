/*
 * Healing rule that fills one HL7 field with a fixed default when the field is missing or empty,
 * and leaves any non-empty value untouched. Its settings come from JSON or the constructor and
 * serialize back to the same two properties.
 */
using System.Text.Json;
using Belrorex.Core;

namespace Belrorex.Loft.Healing.Rules;

public sealed class FieldDefaultInjectionRule : IHealingRule
{
    private readonly string _fieldPath;
    private readonly string _defaultValue;

    public string RuleType => "FieldDefaultInjection";

    public FieldDefaultInjectionRule(string definitionJson)
    {
        var doc = JsonDocument.Parse(definitionJson);
        _fieldPath = doc.RootElement.GetProperty("fieldPath").GetString()!;
        _defaultValue = doc.RootElement.GetProperty("defaultValue").GetString()!;
    }

    public FieldDefaultInjectionRule(string fieldPath, string defaultValue)
    {
        _fieldPath = fieldPath;
        _defaultValue = defaultValue;
    }

    public Result<string> Apply(string messageContent)
    {
        var current = HL7MessageManipulator.GetField(messageContent, _fieldPath);
        // A missing segment also reads as empty, but SetField then finds no segment to change and
        // returns the message as it was, apart from dropping empty segments.
        if (!string.IsNullOrEmpty(current))
            return Result<string>.Success(messageContent);

        return Result<string>.Success(HL7MessageManipulator.SetField(messageContent, _fieldPath, _defaultValue));
    }

    public string ToDefinitionJson() => JsonSerializer.Serialize(new { fieldPath = _fieldPath, defaultValue = _defaultValue });
}
