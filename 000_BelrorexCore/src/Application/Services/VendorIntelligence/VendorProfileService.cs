using System.Text.Json;
using System.Text.RegularExpressions;
using Belrorex.Core.Application.Interfaces.VendorIntelligence;
using Belrorex.Core.Domain.Validation;
using Belrorex.Core.Domain.VendorIntelligence;
using Belrorex.Core.Generation;
using Belrorex.Core.Infrastructure.Standards.HL7;
using Belrorex.Core.Infrastructure.Standards.HL7.Validation;

namespace Belrorex.Core.Application.Services.VendorIntelligence;

/// <summary>
/// The vendor interface profiles shipped with the engine (<c>Data/vendor-profiles.json</c>,
/// embedded), loaded once.
/// </summary>
public sealed class VendorProfileService : IVendorProfileService
{
    private const string ValuePrefix = "value=";
    private const string PatternPrefix = "pattern=";

    private static readonly Lazy<IReadOnlyList<VendorInterfaceProfile>> Profiles = new(Load);

    private readonly HL7v2StructureValidator _validator = new(HL7ReferenceData.Shared);

    public VendorInterfaceProfile? GetProfile(string vendor, string? interfaceName = null) =>
        Profiles.Value.FirstOrDefault(p =>
            string.Equals(p.Profile.Vendor, vendor?.Trim(), StringComparison.OrdinalIgnoreCase)
            && (interfaceName is null || string.Equals(p.Profile.InterfaceName, interfaceName.Trim(), StringComparison.OrdinalIgnoreCase)));

    public IReadOnlyList<VendorInterfaceProfile> GetAllProfiles() => Profiles.Value;

    public GenerationOptions ApplyProfile(GenerationOptions options, VendorInterfaceProfile profile)
    {
        var probabilities = new Dictionary<string, double>(options.SegmentProbabilities ?? [], StringComparer.OrdinalIgnoreCase);
        var repeats = new Dictionary<string, int>(options.SegmentRepeatCounts ?? [], StringComparer.OrdinalIgnoreCase);
        foreach (var segment in profile.Segments)
        {
            if (segment.Probability is { } p) probabilities.TryAdd(segment.Code, p);
            if (segment.Repeat is { } r) repeats.TryAdd(segment.Code, r);
        }

        var fields = new Dictionary<string, string>(options.FieldDefaults ?? [], StringComparer.OrdinalIgnoreCase);
        foreach (var quirk in profile.Quirks.Where(q => q.Rule.StartsWith(ValuePrefix, StringComparison.OrdinalIgnoreCase)))
            fields.TryAdd(quirk.Field, quirk.Rule[ValuePrefix.Length..]);

        return options with
        {
            Hl7Version = options.Hl7VersionExplicit ? options.Hl7Version : profile.Profile.Version,
            SegmentProbabilities = probabilities.Count > 0 ? probabilities : null,
            SegmentRepeatCounts = repeats.Count > 0 ? repeats : null,
            FieldDefaults = fields.Count > 0 ? fields : null,
        };
    }

    public ValidationResult ValidateAgainstProfile(string message, VendorInterfaceProfile profile)
    {
        // A profile describes a real feed, so the base check is the compatibility one.
        var issues = _validator.Validate(message, ValidationMode.Compatibility).ToList();
        if (HL7v2Message.TryParse(message, out var parsed, out _))
            issues.AddRange(CheckProfile(parsed!, profile));
        return new ValidationResult { Standard = "HL7v2", Issues = issues };
    }

    private static IEnumerable<ValidationIssue> CheckProfile(HL7v2Message message, VendorInterfaceProfile profile)
    {
        var type = message.MessageType;
        if (type is not null && profile.Profile.MessageTypes.Count > 0
            && !profile.Profile.MessageTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
        {
            yield return Issue("MSH.9", ValidationSeverity.Error,
                $"Interface {profile.Key} does not carry {type}.", "PROFILE_MESSAGE_TYPE",
                string.Join(", ", profile.Profile.MessageTypes), type);
        }

        if (profile.SegmentOrder.Count > 0)
        {
            var order = profile.SegmentOrder.Select((s, i) => (s, i)).ToDictionary(p => p.s, p => p.i, StringComparer.Ordinal);
            var last = -1;
            foreach (var segment in message.Segments)
            {
                if (!order.TryGetValue(segment.Name, out var index))
                {
                    if (!segment.Name.StartsWith('Z'))
                        yield return Issue(segment.Name, ValidationSeverity.Warning,
                            $"Interface {profile.Key} does not send {segment.Name} segments.",
                            $"PROFILE_UNEXPECTED_SEGMENT_{segment.Name}", string.Join(", ", profile.SegmentOrder), segment.Name);
                    continue;
                }

                if (index < last)
                    yield return Issue(segment.Name, ValidationSeverity.Warning,
                        $"Interface {profile.Key} sends {segment.Name} before {profile.SegmentOrder[last]}.",
                        $"DIALECT_SEGMENT_ORDER_{segment.Name}", string.Join(", ", profile.SegmentOrder), segment.Name);
                last = Math.Max(last, index);
            }
        }

        foreach (var quirk in profile.Quirks)
        {
            if (!HL7FieldPath.TryParse(quirk.Field, out var path) || message.GetSegment(path.Segment) is null) continue;
            var value = message.GetValue(quirk.Field);
            if (string.Equals(quirk.Rule, "required", StringComparison.OrdinalIgnoreCase) && value.Length == 0)
            {
                yield return Issue(quirk.Field, ValidationSeverity.Error,
                    $"Interface {profile.Key} requires {quirk.Field}: {quirk.Description}.", "PROFILE_REQUIRED_FIELD",
                    "a value", "(empty)");
            }
            else if (quirk.Rule.StartsWith(ValuePrefix, StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(FirstComponent(message, value), quirk.Rule[ValuePrefix.Length..], StringComparison.Ordinal))
            {
                yield return Issue(quirk.Field, ValidationSeverity.Warning,
                    $"{quirk.Field} differs from what interface {profile.Key} sends: {quirk.Description}.", "PROFILE_FIELD_VALUE",
                    quirk.Rule[ValuePrefix.Length..], value);
            }
            else if (quirk.Rule.StartsWith(PatternPrefix, StringComparison.OrdinalIgnoreCase) && value.Length > 0
                     && !Regex.IsMatch(FirstComponent(message, value), quirk.Rule[PatternPrefix.Length..]))
            {
                yield return Issue(quirk.Field, ValidationSeverity.Error,
                    $"{quirk.Field} does not have the form interface {profile.Key} uses: {quirk.Description}.", "PROFILE_FIELD_PATTERN",
                    quirk.Rule[PatternPrefix.Length..], value);
            }
        }
    }

    /// <summary>The first component of a field's first repetition.</summary>
    private static string FirstComponent(HL7v2Message message, string value) =>
        message.Components(message.Repetitions(value)[0])[0];

    private static ValidationIssue Issue(string location, ValidationSeverity severity, string message, string ruleId, string? expected, string? actual) => new()
    {
        Location = location,
        Severity = severity,
        Message = message,
        RuleId = ruleId,
        ExpectedValue = expected,
        ActualValue = actual,
    };

    private static IReadOnlyList<VendorInterfaceProfile> Load()
    {
        using var stream = ReferenceDataJson.Open("vendor-profiles.json");
        var file = JsonSerializer.Deserialize<ProfileFile>(stream, ReferenceDataJson.Options)
            ?? throw new InvalidDataException("The vendor profile file is empty.");
        return file.Profiles.Select(p => new VendorInterfaceProfile
        {
            Key = $"{p.Vendor}.{p.InterfaceName}",
            Profile = new VendorInterfaceInfo
            {
                Vendor = p.Vendor,
                InterfaceName = p.InterfaceName,
                Standard = p.Standard,
                Version = p.Version,
                Direction = p.Direction,
                MessageTypes = p.MessageTypes,
            },
            SegmentOrder = p.SegmentOrder,
            Segments = p.Segments,
            Quirks = p.Quirks,
            SampleMessages = p.SampleMessages,
        }).ToList();
    }

    private sealed record ProfileFile(List<ProfileEntry> Profiles);

    private sealed record ProfileEntry(
        string Vendor,
        string InterfaceName,
        string Standard,
        string Version,
        string Direction,
        List<string> MessageTypes,
        List<string> SegmentOrder,
        List<VendorSegmentSetting> Segments,
        List<VendorQuirk> Quirks,
        List<VendorSampleMessage> SampleMessages);
}
