/*
 * Produces a de-identified copy of a pipe-delimited HL7 v2 message for telemetry. Segments are
 * split on line breaks, sent to an MSH, free-text or standard handler, rebuilt with the same field
 * count and rejoined with carriage returns. Each field's replacement comes from
 * DeIdentifyFieldValue, which looks up "SEG.n" keys in the static tables and either substitutes a
 * token or generalizes a date of birth or address. The rebuilt text is then checked by the
 * injected PHI detector, and only text that passes that check is returned; anything else becomes a
 * validation failure.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Application.Services.DeIdentification;
using System.Text;
using System.Text.RegularExpressions;

namespace Belrorex.Loft.Intelligence.Telemetry;

public class TelemetryDeIdentifier : ITelemetryDeIdentifier
{
    private readonly IPhiDetector _phiDetector;
    private readonly ILogger<TelemetryDeIdentifier> _logger;

    /// <summary>
    /// Keys are "SEG.n" with the 1-based field number; the two *_GENERALIZE values are markers
    /// handled in DeIdentifyFieldValue, not text that gets written out. Keys compare
    /// case-sensitively, so only upper-case segment names match, and a matched field is replaced
    /// whole, repetitions and components included.
    /// </summary>
    private static readonly Dictionary<string, string> PhiFieldMap = new()
    {
        ["PID.3"]  = "[MRN]",
        ["PID.4"]  = "[MRN]",
        ["PID.5"]  = "[NAME]",
        ["PID.6"]  = "[NAME]",
        ["PID.7"]  = "DOB_GENERALIZE",
        ["PID.9"]  = "[NAME]",
        ["PID.11"] = "ADDR_GENERALIZE",
        ["PID.12"] = "[COUNTY]",
        ["PID.13"] = "[PHONE]",
        ["PID.14"] = "[PHONE]",
        ["PID.18"] = "[ACCOUNT]",
        ["PID.19"] = "[SSN]",
        ["PID.20"] = "[LICENSE]",
        ["PID.21"] = "[ID]",
        ["PID.23"] = "[BIRTHPLACE]",
        ["PID.26"] = "[CITIZENSHIP]",
        ["NK1.2"]  = "[NAME]",
        ["NK1.4"]  = "ADDR_GENERALIZE",
        ["NK1.5"]  = "[PHONE]",
        ["NK1.6"]  = "[PHONE]",
        ["NK1.12"] = "[ID]",
        ["NK1.30"] = "[NAME]",
        ["NK1.31"] = "[PHONE]",
        ["GT1.3"]  = "[NAME]",
        ["GT1.5"]  = "ADDR_GENERALIZE",
        ["GT1.6"]  = "[PHONE]",
        ["GT1.7"]  = "[PHONE]",
        ["GT1.12"] = "[SSN]",
        ["IN1.16"] = "[NAME]",
        ["IN1.19"] = "ADDR_GENERALIZE",
        ["IN1.49"] = "[ID]",
        ["PV1.7"]  = "[PROVIDER]",
        ["PV1.8"]  = "[PROVIDER]",
        ["PV1.9"]  = "[PROVIDER]",
        ["PV1.17"] = "[PROVIDER]",
        ["PV1.52"] = "[PROVIDER]",
    };

    private static readonly HashSet<string> FreeTextSegments = ["NTE", "FT1"];

    /// <summary>
    /// Maps a segment type to the field numbers replaced with "[REDACTED]"; a segment listed in
    /// FreeTextSegments with no entry here keeps every field as it is.
    /// </summary>
    private static readonly Dictionary<string, HashSet<int>> FreeTextFields = new()
    {
        ["NTE"] = [3],
    };

    private static readonly HashSet<string> NumericObxTypes = new(StringComparer.OrdinalIgnoreCase)
    { "NM", "SN" };

    private static readonly HashSet<string> TextObxTypes = new(StringComparer.OrdinalIgnoreCase)
    { "TX", "FT", "ED", "ST" };

    private static readonly HashSet<string> FacilityFields = ["MSH.3", "MSH.4", "MSH.5", "MSH.6"];
    private static readonly HashSet<string> ControlIdFields = ["MSH.10"];

    private static readonly Regex DatePattern = new(@"^\d{8,14}$", RegexOptions.Compiled);
    private static readonly Regex DobYearPattern = new(@"^(\d{4})(\d{2})(\d{2})", RegexOptions.Compiled);

    public TelemetryDeIdentifier(IPhiDetector phiDetector, ILogger<TelemetryDeIdentifier> logger)
    {
        _phiDetector = phiDetector;
        _logger = logger;
    }

    public async Task<Result<string>> DeIdentifyMessageAsync(string hl7Message)
    {
        if (string.IsNullOrWhiteSpace(hl7Message))
            return Result<string>.Failure(Error.Validation("Empty message cannot be de-identified"));

        // Segments are split on carriage return and newline, so CR, LF and CR LF endings are all
        // handled as segment breaks.
        var segments = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new StringBuilder();
        foreach (var segment in segments)
        {
            var fields = segment.Split('|');
            if (fields.Length == 0) continue;

            var segmentType = fields[0];

            if (segmentType == "MSH")
                result.Append(DeIdentifyMshSegment(fields));
            else if (FreeTextSegments.Contains(segmentType))
                result.Append(DeIdentifyFreeTextSegment(fields, segmentType));
            else
                result.Append(DeIdentifyStandardSegment(fields, segmentType));

            // A carriage return follows every segment and the last one is trimmed below, so the
            // output always uses CR separators, and blank input lines, dropped by
            // RemoveEmptyEntries, do not reappear.
            result.Append('\r');
        }

        var deIdentified = result.ToString().TrimEnd('\r');

        var validation = await _phiDetector.ValidatePhiRemovalAsync(deIdentified);
        // The template is dropped when the scan fails or reports leftover PHI.
        if (!validation.IsSuccess)
            return Result<string>.Failure(Error.Validation("PHI scan did not complete — template rejected"));
        if (!validation.Value!.PassedValidation)
        {
            // Only the count of remaining items is logged, so the rejected text never reaches the
            // log.
            _logger.LogWarning(
                "PHI detected in de-identified telemetry template. Dropping record. Items found: {Count}",
                validation.Value!.RemainingPhiItems.Count);
            return Result<string>.Failure(Error.Validation("Post-scan detected remaining PHI — template rejected"));
        }

        return Result<string>.Success(deIdentified);
    }

    public string DeIdentifyFieldValue(string fieldValue, string segmentType, int fieldIndex)
    {
        // Checks run in order: PHI map, facility fields, control id, free-text fields, and the
        // first match wins; an unmatched value is returned unchanged. Example: ("abc", "MSH", 10)
        // gives "[ID]".
        var key = $"{segmentType}.{fieldIndex}";
        if (PhiFieldMap.TryGetValue(key, out var token))
            return token switch
            {
                "DOB_GENERALIZE" => GeneralizeDateOfBirth(fieldValue),
                "ADDR_GENERALIZE" => GeneralizeAddress(fieldValue),
                _ => token
            };

        if (FacilityFields.Contains(key)) return "[FACILITY]";
        if (ControlIdFields.Contains(key)) return "[ID]";

        if (FreeTextFields.TryGetValue(segmentType, out var freeTextSet) && freeTextSet.Contains(fieldIndex))
            return "[REDACTED]";

        return fieldValue;
    }

    private string DeIdentifyMshSegment(string[] fields)
    {
        var result = new string[fields.Length];
        result[0] = "MSH";

        for (int i = 1; i < fields.Length; i++)
        {
            // fields[1] holds the encoding characters (MSH-2); they are copied unchanged so that
            // the output still parses with the same delimiters.
            if (i == 1)
            {
                result[i] = fields[i];
                continue;
            }

            // Splitting on '|' consumes the separator that is MSH-1, so array index i is field
            // i+1; for example fields[9] is MSH-10, which becomes "[ID]".
            var fieldIndex = i + 1;
            result[i] = DeIdentifyFieldValue(fields[i], "MSH", fieldIndex);
        }

        return string.Join("|", result);
    }

    private static string DeIdentifyFreeTextSegment(string[] fields, string segmentType)
    {
        var result = new string[fields.Length];
        result[0] = segmentType;

        for (int i = 1; i < fields.Length; i++)
        {
            // In these segments the array index equals the field number, so fields[3] of an NTE is
            // NTE-3.
            if (FreeTextFields.TryGetValue(segmentType, out var freeTextSet) && freeTextSet.Contains(i))
                result[i] = "[REDACTED]";
            else
                result[i] = fields[i];
        }

        return string.Join("|", result);
    }

    private string DeIdentifyStandardSegment(string[] fields, string segmentType)
    {
        var result = new string[fields.Length];
        result[0] = segmentType;

        bool isObx5Text = false;
        // fields[2] is the OBX-2 value type. The condition is true for every type except NM and
        // SN, including an empty or unknown type, so OBX-5 is kept only for those two numeric
        // types.
        if (segmentType == "OBX" && fields.Length > 2)
            isObx5Text = TextObxTypes.Contains(fields[2]) || !NumericObxTypes.Contains(fields[2]);

        for (int i = 1; i < fields.Length; i++)
        {
            if (segmentType == "OBX" && i == 5)
            {
                result[i] = isObx5Text ? "[REDACTED]" : fields[i];
                continue;
            }

            // Outside MSH the index is the field number itself, so fields[5] of a PID is looked up
            // as "PID.5" and becomes "[NAME]".
            result[i] = DeIdentifyFieldValue(fields[i], segmentType, i);
        }

        return string.Join("|", result);
    }

    private static string GeneralizeDateOfBirth(string dateValue)
    {
        if (string.IsNullOrEmpty(dateValue)) return dateValue;

        // The pattern needs at least eight leading digits; any other non-empty value is replaced
        // by "[DOB]" rather than passed through.
        var yearMatch = DobYearPattern.Match(dateValue);
        if (!yearMatch.Success) return "[DOB]";

        var year = int.Parse(yearMatch.Groups[1].Value);
        // The age is judged by year alone, ignoring month and day, so any birth year more than 89
        // years before the current UTC year becomes the single "[AGE_90_PLUS]" token.
        if (DateTime.UtcNow.Year - year > 89)
            return "[AGE_90_PLUS]";

        // Keeps the year only. For example, 19850317 becomes 1985.
        return yearMatch.Groups[1].Value;
    }

    private static string GeneralizeAddress(string addressValue)
    {
        if (string.IsNullOrEmpty(addressValue)) return addressValue;
        var parts = addressValue.Split('^');
        var result = new string[parts.Length];
        for (int c = 0; c < parts.Length; c++)
            result[c] = c switch { 0 => "[ADDRESS]", 1 => "[ADDRESS]", 2 => "[CITY]", 3 => parts[c], 4 => "[ZIP]", 5 => parts[c], _ => parts[c] };
        return string.Join("^", result);
    }
}
