/*
 * Healing rule that normalizes one HL7 field as a date or a phone number, and writes it back only
 * when the text actually changes. The field path, normalization type and target date format come
 * from JSON or the constructor, with yyyyMMdd as the default format, and serialize back the same
 * way. An empty field or an unrecognized type leaves the message as it was.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Belrorex.Core;

namespace Belrorex.Loft.Healing.Rules;

public sealed class FormatNormalizationRule : IHealingRule
{
    private readonly string _fieldPath;
    private readonly string _normalizationType;
    private readonly string _targetFormat;

    public string RuleType => "FormatNormalization";

    public FormatNormalizationRule(string definitionJson)
    {
        var doc = JsonDocument.Parse(definitionJson);
        _fieldPath = doc.RootElement.GetProperty("fieldPath").GetString()!;
        _normalizationType = doc.RootElement.GetProperty("normalizationType").GetString()!;
        _targetFormat = doc.RootElement.TryGetProperty("targetFormat", out var tf) ? tf.GetString()! : "yyyyMMdd";
    }

    public FormatNormalizationRule(string fieldPath, string normalizationType, string targetFormat = "yyyyMMdd")
    {
        _fieldPath = fieldPath;
        _normalizationType = normalizationType;
        _targetFormat = targetFormat;
    }

    /// <summary>
    /// These exact patterns are tried before the general invariant-culture parse, and they include
    /// both month-first and day-first slash forms.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "MM/dd/yyyy", "M/d/yyyy", "MM-dd-yyyy", "M-d-yyyy",
        "yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "d/M/yyyy",
        "yyyyMMdd", "yyyyMMddHHmmss"
    ];

    public Result<string> Apply(string messageContent)
    {
        var currentValue = HL7MessageManipulator.GetField(messageContent, _fieldPath);
        if (string.IsNullOrEmpty(currentValue))
            return Result<string>.Success(messageContent);

        string normalized;
        // The type is matched case-insensitively, so Date and DATE both select the date branch.
        switch (_normalizationType.ToLowerInvariant())
        {
            case "date":
                normalized = NormalizeDate(currentValue);
                break;
            case "phone":
                normalized = NormalizePhone(currentValue);
                break;
            default:
                normalized = currentValue;
                break;
        }

        // Returning the original string here avoids passing it through SetField, which would
        // re-split and rejoin the segments.
        if (normalized == currentValue)
            return Result<string>.Success(messageContent);

        var result = HL7MessageManipulator.SetField(messageContent, _fieldPath, normalized);
        return Result<string>.Success(result);
    }

    private string NormalizeDate(string value)
    {
        if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return parsed.ToString(_targetFormat, CultureInfo.InvariantCulture);

        // Fallback to general DateTime parsing
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            return parsed.ToString(_targetFormat, CultureInfo.InvariantCulture);

        return value;
    }

    private static string NormalizePhone(string value)
    {
        // Every non-digit is stripped, so 555.123.4567 gives 5551234567 and becomes (555)123-4567.
        // Any other digit count, such as an 11-digit number with a leading 1, keeps the original
        // text.
        var digits = Regex.Replace(value, @"[^\d]", "");
        if (digits.Length == 10)
            return $"({digits[..3]}){digits[3..6]}-{digits[6..]}";

        return value;
    }

    public string ToDefinitionJson() => JsonSerializer.Serialize(new
    {
        fieldPath = _fieldPath,
        normalizationType = _normalizationType,
        targetFormat = _targetFormat
    });
}
