using Belrorex.Core.Application.Interfaces.Configuration;
using Belrorex.Core.Domain.Configuration.Entities;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.Configuration;

/// <summary>
/// Infers a vendor configuration from HL7 v2 or X12 samples: segments are split into fields, each
/// field's valued share and common values counted, the vendor signature taken from
/// <see cref="IVendorDetectionService"/> by majority, and (for HL7 v2) Z-segments, undefined
/// segments and fields past a segment's definition reported as deviations.
/// </summary>
public sealed class MultiStandardVendorDetectionService : IMultiStandardVendorDetectionService
{
    private const string Hl7V2 = "HL7v2";
    private const string X12 = "X12";

    private readonly IVendorDetectionService _signatures;
    private readonly HL7ReferenceData _hl7 = HL7ReferenceData.Shared;

    public MultiStandardVendorDetectionService(IVendorDetectionService signatures) => _signatures = signatures;

    public async Task<Result<VendorConfiguration>> AnalyzeVendorPatternsAsync(IReadOnlyList<string> messages, InferenceOptions options)
    {
        var samples = messages.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).ToList();
        if (samples.Count == 0)
            return Result<VendorConfiguration>.Failure(Error.Validation("No sample messages were given."));

        var parsed = new List<Sample>();
        for (var i = 0; i < samples.Count; i++)
        {
            var sample = Parse(samples[i]);
            if (sample is null)
                return Result<VendorConfiguration>.Failure(Error.Create("UNREADABLE_SAMPLE",
                    $"Sample {i + 1} is neither an HL7 v2 message (MSH first) nor an X12 interchange (ISA first)."));
            parsed.Add(sample);
        }

        var standard = parsed[0].Standard;
        if (parsed.Any(p => p.Standard != standard))
            return Result<VendorConfiguration>.Failure(Error.Create("MIXED_STANDARDS",
                "The samples mix standards; send samples of one standard from one vendor."));

        var signature = await DetectSignatureAsync(samples, standard);
        return Result<VendorConfiguration>.Success(new VendorConfiguration
        {
            Address = new VendorAddress
            {
                Vendor = signature?.Name,
                Application = MostCommon(parsed.Select(p => p.Application)),
                Facility = MostCommon(parsed.Select(p => p.Facility)),
                Standard = standard,
            },
            Signature = signature,
            MessagePatterns = parsed
                .GroupBy(p => p.MessageType ?? "unknown", StringComparer.Ordinal)
                .Select(g => new MessagePattern
                {
                    MessageType = g.Key,
                    Count = g.Count(),
                    SegmentSequence = g.First().Segments.Select(s => s[0]).ToList(),
                })
                .OrderByDescending(p => p.Count).ThenBy(p => p.MessageType, StringComparer.Ordinal)
                .ToList(),
            FieldPatterns = new FieldPatternSet { SegmentPatterns = SegmentPatterns(parsed, options) },
            FormatDeviations = standard == Hl7V2 ? Deviations(parsed) : [],
        });
    }

    /// <summary>The vendor most samples were detected as, at its mean confidence scaled by its share.</summary>
    private async Task<VendorSignature?> DetectSignatureAsync(List<string> samples, string standard)
    {
        var detected = new List<VendorSignature>();
        foreach (var sample in samples)
        {
            var result = await _signatures.DetectFromMessageAsync(sample, standard);
            if (result.IsSuccess) detected.Add(result.Value);
        }

        var best = detected.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Average(s => s.Confidence))
            .FirstOrDefault();
        if (best is null) return null;

        return best.First() with
        {
            Confidence = Math.Round(best.Average(s => s.Confidence) * best.Count() / samples.Count, 3),
        };
    }

    private static Dictionary<string, SegmentPattern> SegmentPatterns(List<Sample> samples, InferenceOptions options)
    {
        var patterns = new Dictionary<string, SegmentPattern>(StringComparer.Ordinal);
        foreach (var group in samples.SelectMany(s => s.Segments).GroupBy(s => s[0], StringComparer.Ordinal))
        {
            var occurrences = group.ToList();
            var fields = new Dictionary<int, FieldFrequency>();
            var width = occurrences.Max(s => s.Length - 1);
            for (var position = 1; position <= width; position++)
            {
                var values = occurrences.Select(s => position < s.Length ? s[position] : string.Empty).ToList();
                var valued = values.Where(v => v.Length > 0).ToList();
                fields[position] = new FieldFrequency
                {
                    Frequency = occurrences.Count < options.MinimumSamples ? 0 : Math.Round((double)valued.Count / occurrences.Count, 3),
                    CommonValues = valued.GroupBy(v => v, StringComparer.Ordinal)
                        .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                        .Take(Math.Max(0, options.MaxCommonValues))
                        .ToDictionary(g => g.Key, g => g.Count()),
                };
            }

            patterns[group.Key] = new SegmentPattern
            {
                Occurrences = occurrences.Count,
                Fields = fields,
                FieldFrequencies = fields.Where(f => f.Value.Frequency > 0).ToDictionary(f => f.Key, f => f.Value),
            };
        }

        return patterns;
    }

    private List<FormatDeviation> Deviations(List<Sample> samples)
    {
        var deviations = new Dictionary<(string Segment, int? Field), (string Description, HashSet<int> Samples)>();
        for (var i = 0; i < samples.Count; i++)
        {
            foreach (var segment in samples[i].Segments)
            {
                var code = segment[0];
                var definition = _hl7.FindSegment(code);
                (string Segment, int? Field) key;
                string description;
                if (code.StartsWith('Z'))
                    (key, description) = ((code, null), $"Vendor Z-segment {code}.");
                else if (definition is null)
                    (key, description) = ((code, null), $"Segment {code} is not in the HL7 v2 definitions.");
                else if (segment.Length - 1 > definition.Fields.Count && segment[^1].Length > 0)
                    (key, description) = ((code, segment.Length - 1), $"{code} carries field {segment.Length - 1}, past the {definition.Fields.Count} the standard defines.");
                else
                    continue;

                if (!deviations.TryGetValue(key, out var entry))
                    deviations[key] = entry = (description, []);
                entry.Samples.Add(i);
            }
        }

        return deviations.Select(d => new FormatDeviation
        {
            Segment = d.Key.Segment, Field = d.Key.Field, Description = d.Value.Description, Count = d.Value.Samples.Count,
        }).OrderBy(d => d.Segment, StringComparer.Ordinal).ToList();
    }

    private static string? MostCommon(IEnumerable<string?> values) =>
        values.Where(v => !string.IsNullOrEmpty(v)).GroupBy(v => v!, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

    private static Sample? Parse(string text)
    {
        if (text.StartsWith("MSH", StringComparison.Ordinal) && HL7v2Message.TryParse(text, out var message, out _))
        {
            var segments = message!.Segments
                .Select(s => Enumerable.Range(0, s.FieldCount + 1).Select(p => p == 0 ? s.Name : s.GetField(p)).ToArray())
                .ToList();
            var msh = message.GetSegment("MSH");
            return new Sample(Hl7V2, message.MessageType, First(msh?.GetField(3), message.ComponentSeparator),
                First(msh?.GetField(4), message.ComponentSeparator), segments);
        }

        if (text.StartsWith("ISA", StringComparison.Ordinal) && text.Length > 105)
        {
            var element = text[3];
            var terminator = text[105];
            var segments = text.Split(terminator, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim('\r', '\n', ' ')).Where(s => s.Length > 0)
                .Select(s => s.Split(element)).ToList();
            var isa = segments[0];
            var st = segments.FirstOrDefault(s => s[0] == "ST");
            var gs = segments.FirstOrDefault(s => s[0] == "GS");
            return new Sample(X12, st is { Length: > 1 } ? st[1] : null,
                gs is { Length: > 2 } ? gs[2].Trim() : null, isa.Length > 6 ? isa[6].Trim() : null, segments);
        }

        return null;
    }

    private static string? First(string? field, char componentSeparator) =>
        string.IsNullOrEmpty(field) ? null : field.Split(componentSeparator)[0];

    /// <summary>One sample: its standard, type, sender, and segments as arrays (index 0 the code).</summary>
    private sealed record Sample(string Standard, string? MessageType, string? Application, string? Facility, List<string[]> Segments);
}
