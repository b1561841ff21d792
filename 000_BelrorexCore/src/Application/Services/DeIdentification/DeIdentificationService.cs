using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Belrorex.Core.Domain.DeIdentification;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.DeIdentification;

/// <summary>
/// Removes or pseudonymises protected health information. In HL7 v2 messages: identifiers and
/// names get stable pseudonyms, addresses, phone numbers and other direct identifiers are blanked,
/// free text is redacted and dates are moved by the run's shift. In FHIR resources (JSON) the same
/// rules apply to identifiers, human names, telecom, addresses, photos, narratives, notes and
/// dates, and resource ids and the references to them get one pseudonym so they still match.
/// </summary>
public sealed class DeIdentificationService : IDeIdentificationService
{
    private const string RedactedText = "[REDACTED]";

    private enum Hl7Rule { Identifier, Name, Remove, FreeText }

    /// <summary>The HL7 v2 fields that carry PHI and what is done to them.</summary>
    private static readonly Dictionary<(string Segment, int Field), Hl7Rule> Hl7Rules = new()
    {
        [("PID", 2)] = Hl7Rule.Identifier, [("PID", 3)] = Hl7Rule.Identifier, [("PID", 4)] = Hl7Rule.Identifier,
        [("PID", 18)] = Hl7Rule.Identifier, [("PID", 21)] = Hl7Rule.Identifier, [("PV1", 5)] = Hl7Rule.Identifier,
        [("PV1", 19)] = Hl7Rule.Identifier, [("MRG", 1)] = Hl7Rule.Identifier, [("MRG", 3)] = Hl7Rule.Identifier,
        [("PID", 5)] = Hl7Rule.Name, [("PID", 6)] = Hl7Rule.Name, [("PID", 9)] = Hl7Rule.Name, [("NK1", 2)] = Hl7Rule.Name,
        [("MRG", 7)] = Hl7Rule.Name,
        [("PID", 11)] = Hl7Rule.Remove, [("PID", 12)] = Hl7Rule.Remove, [("PID", 13)] = Hl7Rule.Remove,
        [("PID", 14)] = Hl7Rule.Remove, [("PID", 19)] = Hl7Rule.Remove, [("PID", 20)] = Hl7Rule.Remove,
        [("PID", 23)] = Hl7Rule.Remove, [("NK1", 4)] = Hl7Rule.Remove, [("NK1", 5)] = Hl7Rule.Remove,
        [("NK1", 6)] = Hl7Rule.Remove,
        [("NTE", 3)] = Hl7Rule.FreeText,
    };

    /// <summary>OBX value types whose OBX-5 is free text.</summary>
    private static readonly HashSet<string> FreeTextValueTypes = new(StringComparer.Ordinal) { "TX", "FT", "ST" };

    /// <summary>FHIR date, date-with-month and date/time values; a bare year is left alone.</summary>
    private static readonly Regex FhirDate = new(
        @"^(?<d>\d{4}-\d{2}(-\d{2})?)(?<t>T\d{2}:\d{2}(:\d{2}(\.\d+)?)?)?(?<z>Z|[+-]\d{2}:\d{2})?$", RegexOptions.Compiled);

    private static readonly Regex FhirReference = new(@"^(?<type>[A-Z][A-Za-z]+)/(?<id>[A-Za-z0-9\-\.]{1,64})$", RegexOptions.Compiled);

    private readonly HL7ReferenceData _data = HL7ReferenceData.Shared;

    public Task<Result<DeIdentificationResult>> DeIdentifyMessagesAsync(
        IReadOnlyList<string> messages,
        DeIdentificationOptions options,
        CancellationToken cancellationToken = default)
    {
        var salt = options.Salt ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        DeIdentificationContext NewContext() => new() { Salt = salt, DateShift = options.DateShift ?? TimeSpan.Zero };

        var context = NewContext();
        var stats = new Counts();
        var output = new List<string>(messages.Count);
        for (var i = 0; i < messages.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Without relationship preservation each message starts afresh, so one value gets
            // unrelated pseudonyms in different messages.
            if (!options.PreserveRelationships && i > 0) context = NewContext();
            var result = DeIdentify(messages[i], context, stats);
            if (result.IsFailure)
                return Task.FromResult(Result<DeIdentificationResult>.Failure(
                    Error.Create(result.Error.Code, $"Message {i + 1}: {result.Error.Message}")));
            output.Add(result.Value);
        }

        return Task.FromResult(Result<DeIdentificationResult>.Success(new DeIdentificationResult
        {
            DeIdentifiedMessages = output,
            Statistics = new DeIdentificationStatistics
            {
                FieldsModified = stats.FieldsModified,
                DatesShifted = stats.DatesShifted,
                TotalIdentifiersProcessed = stats.Identifiers,
            },
        }));
    }

    public Result<string> DeIdentifyMessage(string message, DeIdentificationContext context) =>
        DeIdentify(message, context, new Counts());

    private sealed class Counts
    {
        public int FieldsModified;
        public int DatesShifted;
        public int Identifiers;
    }

    private Result<string> DeIdentify(string message, DeIdentificationContext context, Counts counts)
    {
        var trimmed = (message ?? string.Empty).TrimStart();
        if (trimmed.StartsWith('{')) return DeIdentifyFhir(trimmed, context, counts);
        if (!HL7v2Message.TryParse(trimmed, out var parsed, out var error))
            return Result<string>.Failure(Error.Create("INVALID_MESSAGE", $"Neither an HL7 v2 message nor a FHIR resource: {error}"));
        DeIdentifyHl7(parsed!, context, counts);
        return Result<string>.Success(parsed!.ToString());
    }

    private void DeIdentifyHl7(HL7v2Message message, DeIdentificationContext context, Counts counts)
    {
        foreach (var segment in message.Segments)
        {
            var definition = _data.FindSegment(segment.Name);
            for (var position = 1; position <= segment.FieldCount; position++)
            {
                var raw = segment.GetField(position);
                if (raw.Length == 0 || segment.Name == "MSH") continue;
                var location = $"{segment.Name}.{position}";
                string? replaced = null;

                if (Hl7Rules.TryGetValue((segment.Name, position), out var rule)
                    || (segment.Name == "OBX" && position == 5 && FreeTextValueTypes.Contains(segment.GetField(2))))
                {
                    if (segment.Name == "OBX") rule = Hl7Rule.FreeText;
                    replaced = rule switch
                    {
                        Hl7Rule.Identifier => MapRepetitions(message, raw, rep =>
                        {
                            var parts = message.Components(rep);
                            if (parts[0].Length == 0) return rep;
                            counts.Identifiers++;
                            parts[0] = Pseudonym("id", parts[0], context, n => $"ID{n:D6}");
                            return string.Join(message.ComponentSeparator, parts);
                        }),
                        Hl7Rule.Name => MapRepetitions(message, raw, rep =>
                        {
                            counts.Identifiers++;
                            var family = Pseudonym("name", message.Components(rep)[0], context, n => $"ANON{n:D4}");
                            return $"{family}{message.ComponentSeparator}SYNTH";
                        }),
                        Hl7Rule.FreeText => RedactedText,
                        _ => string.Empty,
                    };
                    if (rule == Hl7Rule.FreeText) context.MarkFreeTextProcessed();
                    context.AuditTrail[location] = rule switch
                    {
                        Hl7Rule.Identifier or Hl7Rule.Name => DeIdentificationAction.Pseudonymized,
                        Hl7Rule.FreeText => DeIdentificationAction.Redacted,
                        _ => DeIdentificationAction.Removed,
                    };
                }
                else if (context.DateShift != TimeSpan.Zero
                         && definition?.Fields.FirstOrDefault(f => f.Position == position)?.DataType is "TS" or "DT" or "DTM")
                {
                    replaced = MapRepetitions(message, raw, rep =>
                    {
                        var parts = message.Components(rep);
                        if (!HL7DateTime.TryParse(parts[0], out var date)) return rep;
                        counts.DatesShifted++;
                        parts[0] = date.Shift(context.DateShift);
                        return string.Join(message.ComponentSeparator, parts);
                    });
                    if (replaced != raw) context.AuditTrail[location] = DeIdentificationAction.DateShifted;
                }

                if (replaced is not null && replaced != raw)
                {
                    segment.SetField(position, replaced);
                    counts.FieldsModified++;
                }
            }
        }
    }

    private static string MapRepetitions(HL7v2Message message, string raw, Func<string, string> map) =>
        string.Join(message.RepetitionSeparator, message.Repetitions(raw).Select(r => r.Length == 0 ? r : map(r)));

    /// <summary>
    /// The pseudonym of <paramref name="value"/>: the one it already has in this run, or the next
    /// number. A value that is itself a pseudonym of this run stays as it is.
    /// </summary>
    private static string Pseudonym(string kind, string value, DeIdentificationContext context, Func<int, string> format)
    {
        if (context.EmittedValues.Contains(value)) return value;
        var fingerprint = Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(context.Salt), Encoding.UTF8.GetBytes($"{kind}:{value.Trim().ToUpperInvariant()}")));
        if (context.FingerprintMap.TryGetValue(fingerprint, out var existing)) return existing;
        var pseudonym = format(context.SequenceCounter++);
        context.FingerprintMap[fingerprint] = pseudonym;
        context.ProcessedFingerprints.Add(fingerprint);
        context.EmittedValues.Add(pseudonym);
        return pseudonym;
    }

    private static Result<string> DeIdentifyFhir(string json, DeIdentificationContext context, Counts counts)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException ex)
        {
            return Result<string>.Failure(Error.Create("INVALID_MESSAGE", $"The FHIR resource is not valid JSON: {ex.Message}"));
        }

        if (root is not JsonObject resource)
            return Result<string>.Failure(Error.Create("INVALID_MESSAGE", "A FHIR resource must be a JSON object."));

        WalkFhir(resource, resource["resourceType"]?.GetValue<string>() ?? "Resource", context, counts);
        return Result<string>.Success(resource.ToJsonString());
    }

    private static void WalkFhir(JsonObject node, string path, DeIdentificationContext context, Counts counts)
    {
        var resourceType = node["resourceType"] is JsonValue rt && rt.TryGetValue<string>(out var t) ? t : null;
        foreach (var (name, child) in node.ToList())
        {
            var location = $"{path}.{name}";
            switch (name)
            {
                case "id" when resourceType is not null && child is JsonValue idValue && idValue.TryGetValue<string>(out var id):
                    node[name] = Pseudonym("ref", $"{resourceType}/{id}", context, n => $"deid-{n:D6}");
                    Audit(context, counts, location, DeIdentificationAction.Pseudonymized);
                    continue;
                case "reference" when child is JsonValue refValue && refValue.TryGetValue<string>(out var reference)
                                      && FhirReference.Match(reference) is { Success: true } match:
                    node[name] = $"{match.Groups["type"].Value}/{Pseudonym("ref", reference, context, n => $"deid-{n:D6}")}";
                    Audit(context, counts, location, DeIdentificationAction.Pseudonymized);
                    continue;
                case "identifier":
                    foreach (var identifier in Objects(child))
                    {
                        if (identifier["value"] is JsonValue v && v.TryGetValue<string>(out var value))
                        {
                            identifier["value"] = Pseudonym("id", value, context, n => $"ID{n:D6}");
                            counts.Identifiers++;
                        }
                    }

                    Audit(context, counts, location, DeIdentificationAction.Pseudonymized);
                    continue;
                case "name" when child is JsonArray names && names.All(n => n is JsonObject):
                    foreach (var humanName in names.OfType<JsonObject>())
                    {
                        var family = humanName["family"]?.GetValue<string>() ?? humanName["text"]?.GetValue<string>() ?? string.Empty;
                        var pseudonym = Pseudonym("name", family, context, n => $"ANON{n:D4}");
                        var use = humanName["use"]?.DeepClone();
                        humanName.Clear();
                        if (use is not null) humanName["use"] = use;
                        humanName["family"] = pseudonym;
                        humanName["given"] = new JsonArray("SYNTH");
                        counts.Identifiers++;
                    }

                    Audit(context, counts, location, DeIdentificationAction.Pseudonymized);
                    continue;
                case "telecom" or "address" or "photo" when child is JsonArray or JsonObject:
                    node.Remove(name);
                    Audit(context, counts, location, DeIdentificationAction.Removed);
                    continue;
                case "text" when resourceType is not null && child is JsonObject narrative && narrative.ContainsKey("div"):
                    narrative["div"] = $"<div xmlns=\"http://www.w3.org/1999/xhtml\">{RedactedText}</div>";
                    context.MarkFreeTextProcessed();
                    Audit(context, counts, location, DeIdentificationAction.Redacted);
                    continue;
                case "note":
                    foreach (var annotation in Objects(child))
                        annotation["text"] = RedactedText;
                    context.MarkFreeTextProcessed();
                    Audit(context, counts, location, DeIdentificationAction.Redacted);
                    continue;
            }

            switch (child)
            {
                case JsonObject obj:
                    WalkFhir(obj, location, context, counts);
                    break;
                case JsonArray array:
                    for (var i = 0; i < array.Count; i++)
                    {
                        if (array[i] is JsonObject item) WalkFhir(item, location, context, counts);
                        else if (ShiftFhirDate(array[i], context) is { } shifted) { array[i] = shifted; counts.DatesShifted++; counts.FieldsModified++; }
                    }

                    break;
                default:
                    if (ShiftFhirDate(child, context) is { } date)
                    {
                        node[name] = date;
                        counts.DatesShifted++;
                        Audit(context, counts, location, DeIdentificationAction.DateShifted);
                    }

                    break;
            }
        }
    }

    private static IEnumerable<JsonObject> Objects(JsonNode? node) => node switch
    {
        JsonArray array => array.OfType<JsonObject>().ToList(),
        JsonObject obj => [obj],
        _ => [],
    };

    private static void Audit(DeIdentificationContext context, Counts counts, string location, DeIdentificationAction action)
    {
        context.AuditTrail[location] = action;
        counts.FieldsModified++;
    }

    /// <summary>A FHIR date or date/time moved by the context's shift, in its original form; null when not a date or no shift is set.</summary>
    private static string? ShiftFhirDate(JsonNode? node, DeIdentificationContext context)
    {
        if (context.DateShift == TimeSpan.Zero || node is not JsonValue value || !value.TryGetValue<string>(out var text)) return null;
        var match = FhirDate.Match(text);
        if (!match.Success) return null;
        var datePart = match.Groups["d"].Value;
        var format = datePart.Length == 7 ? "yyyy-MM" : "yyyy-MM-dd";
        if (!DateTime.TryParseExact(datePart, format, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date)) return null;
        var time = match.Groups["t"].Value;
        if (time.Length == 0)
            return (date + context.DateShift).ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        var full = DateTime.ParseExact(datePart + time, $"{format}'T'{TimeFormat(time)}", System.Globalization.CultureInfo.InvariantCulture);
        var shifted = full + context.DateShift;
        return shifted.ToString($"{format}'T'{TimeFormat(time)}", System.Globalization.CultureInfo.InvariantCulture) + match.Groups["z"].Value;
    }

    private static string TimeFormat(string time) => time.Length switch
    {
        6 => "HH:mm",
        9 => "HH:mm:ss",
        _ => "HH:mm:ss." + new string('f', time.Length - 10),
    };
}
