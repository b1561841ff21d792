using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Loft.Intelligence.Models;

namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// Extracts de-identified message templates from HL7 messages for collective telemetry.
/// Computes structure fingerprints, field population bitmaps, segment ordering,
/// and de-identifies PHI before producing a shareable template.
/// </summary>
/// <remarks>
/// See spec Part 10: Collective Telemetry — Message Structure Templates
/// </remarks>
public class MessageTemplateExtractor : IMessageTemplateExtractor
{
    private readonly ITelemetryDeIdentifier _deIdentifier;
    private readonly ILogger<MessageTemplateExtractor> _logger;

    // See spec Part 13.2: Shared HL7 terminology systems
    private static readonly HashSet<string> KnownCodeSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "ICD10", "ICD-10", "ICD10CM", "ICD-10-CM",
        "ICD9", "ICD-9", "ICD9CM", "ICD-9-CM",
        "LOINC", "LN", "SNOMED", "SCT", "SNOMEDCT",
        "CPT", "CPT4", "HCPCS", "NDC", "CVX",
        "RxNorm", "RXNORM", "HL7", "L", "99LOCAL"
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="MessageTemplateExtractor"/> class.
    /// </summary>
    /// <param name="deIdentifier">PHI de-identification engine.</param>
    /// <param name="logger">Logger instance.</param>
    public MessageTemplateExtractor(ITelemetryDeIdentifier deIdentifier, ILogger<MessageTemplateExtractor> logger)
    {
        _deIdentifier = deIdentifier;
        _logger = logger;
    }

    /// <summary>
    /// Extracts a de-identified message structure template from an HL7 message.
    /// </summary>
    public async Task<Result<MessageTemplateRecord>> ExtractTemplateAsync(string hl7Message)
    {
        // Null, empty or whitespace-only input fails validation before any parsing, so everything
        // below sees at least one non-blank character.
        if (string.IsNullOrWhiteSpace(hl7Message))
        {
            return Result<MessageTemplateRecord>.Failure(
                Error.Validation("Empty message"));
        }

        // Split into segments by carriage return or line feed
        var segments = hl7Message.Split(new[] { '\r', '\n' }, 
                                       StringSplitOptions.RemoveEmptyEntries);
        var segmentOrdering = new List<string>();
        var fieldBitmaps = new Dictionary<string, bool[]>();
        var codeSystemsFound = new HashSet<string>();

        // The split dropped empty entries, such as the one a trailing '\r' would leave, so each
        // pass handles a real segment.
        foreach (var segment in segments)
        {
            var fields = segment.Split('|');
            if (fields.Length == 0)
            {
                continue;
            }

            var segmentType = fields[0];
            segmentOrdering.Add(segmentType);

            // Build field population bitmap
            var bitmap = new bool[fields.Length];
            for (var i = 0; i < fields.Length; i++)
            {
                // Index 0 holds the segment type, so bitmap[0] is true for any segment that has a
                // type.
                bitmap[i] = !string.IsNullOrEmpty(fields[i]);
            }

            // Keyed by segment type, so when a type repeats (several OBX, say) only the bitmap of
            // the last one is kept.
            fieldBitmaps[segmentType] = bitmap;

            // Extract coded value systems from specific fields
            ExtractCodeSystems(fields, segmentType, codeSystemsFound);
        }

        // Compute structure fingerprint (type sequence + field population pattern)
        var fingerprint = ComputeStructureFingerprint(hl7Message);

        // De-identify the message
        var deIdResult = await _deIdentifier.DeIdentifyMessageAsync(hl7Message);
        // A failed de-identification leaves the template null, but the record is still returned as
        // a success with its structural parts.
        var deIdentifiedTemplate = deIdResult.IsSuccess ? deIdResult.Value : null;

        // Extract delimiter config from MSH
        string? delimiterConfig = null;
        // In MSH, split index 1 is the encoding-character field (MSH-2, such as "^~\&"), because
        // the '|' field separator itself (MSH-1) is consumed by the split.
        if (segments.Length > 0 && segments[0].StartsWith("MSH"))
        {
            var mshFields = segments[0].Split('|');
            if (mshFields.Length > 1)
            {
                delimiterConfig = mshFields[1];
            }
        }

        return Result<MessageTemplateRecord>.Success(new MessageTemplateRecord
        {
            StructureFingerprint = fingerprint,
            SegmentOrdering = segmentOrdering,
            FieldPopulationBitmaps = fieldBitmaps,
            CodedValueSystems = codeSystemsFound.ToList(),
            DelimiterConfig = delimiterConfig,
            DeIdentifiedTemplate = deIdentifiedTemplate
        });
    }

    /// <summary>
    /// Computes a SHA-256 hash of the message structure (segment types + field population),
    /// ignoring actual field values. This identifies structurally equivalent messages.
    /// </summary>
    public string ComputeStructureFingerprint(string hl7Message)
    {
        var segments = hl7Message.Split(new[] { '\r', '\n' }, 
                                       StringSplitOptions.RemoveEmptyEntries);
        // Each segment becomes "type:count", then one digit per field after the type, then ';'.
        // For example, "PID||123||Doe" splits into 5 fields and yields "PID:50101;". The count
        // keeps trailing empty fields apart: "A|1" gives "A:21;" and "A|1|" gives "A:310;".
        var sb = new StringBuilder();

        foreach (var segment in segments)
        {
            var fields = segment.Split('|');
            if (fields.Length == 0)
            {
                continue;
            }

            var segmentType = fields[0];
            sb.Append(segmentType);
            sb.Append(':');
            sb.Append(fields.Length);

            // Append population bitmap (1 = populated, 0 = empty)
            for (var i = 1; i < fields.Length; i++)
            {
                sb.Append(string.IsNullOrEmpty(fields[i]) ? '0' : '1');
            }

            sb.Append(';');
        }

        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        var hash = SHA256.HashData(bytes);
        // The result is 64 lowercase hex characters; a message with no segments hashes the empty
        // string.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// For non-MSH segments, the split index equals the HL7 field number because fields[0] holds
    /// the segment type, so fields[3] of DG1 is DG1-3.
    /// </summary>
    private static void ExtractCodeSystems(string[] fields, string segmentType, 
                                          HashSet<string> codeSystems)
    {
        // DG1.3 Diagnosis Code (CE)
        if (segmentType == "DG1" && fields.Length > 3)
        {
            ExtractCodeSystemFromCe(fields[3], codeSystems);
        }

        // OBX.3 Observation Identifier (CE)
        if (segmentType == "OBX" && fields.Length > 3)
        {
            ExtractCodeSystemFromCe(fields[3], codeSystems);
        }

        // OBR.4 Universal Service Identifier (CE)
        if (segmentType == "OBR" && fields.Length > 4)
        {
            ExtractCodeSystemFromCe(fields[4], codeSystems);
        }

        // RXE.2 Give Code (CE)
        if (segmentType == "RXE" && fields.Length > 2)
        {
            ExtractCodeSystemFromCe(fields[2], codeSystems);
        }
    }

    /// <summary>
    /// Extracts the coding system names (components 3 and 6) from a CE/CWE field.
    /// </summary>
    private static void ExtractCodeSystemFromCe(string ceField, HashSet<string> codeSystems)
    {
        // CE format: ID^Description^CodingSystemName^AltID^AltDesc^AltCodingSystemName
        var components = ceField.Split('^');

        // Check component 3 (CodingSystemName, 0-based index 2)
        if (components.Length >= 3 && KnownCodeSystems.Contains(components[2]))
        {
            // For example, "2345-7^Glucose^LN" records "LN"; a name outside KnownCodeSystems is
            // dropped.
            codeSystems.Add(components[2]);
        }

        // Check component 6 (AltCodingSystemName, 0-based index 5)
        if (components.Length >= 6 && KnownCodeSystems.Contains(components[5]))
        {
            // Matching ignores case, but the name is stored as written, so "LN" and "ln" end up as
            // two separate entries.
            codeSystems.Add(components[5]);
        }
    }
}
