namespace Belrorex.Core.Infrastructure.Standards.HL7.MessageComposition;

/// <summary>
/// How often a segment appears in real traffic, and how often it repeats: the defaults synthetic
/// generation starts from before a caller or vendor profile sets its own.
/// </summary>
public static class HL7SegmentStatistics
{
    /// <summary>How often optional segments are present in typical feeds.</summary>
    private static readonly Dictionary<string, double> OptionalSegmentPresence = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PID"] = 1.0, ["PV1"] = 0.9, ["ORC"] = 0.9, ["OBX"] = 0.9, ["NK1"] = 0.6, ["DG1"] = 0.5,
        ["AL1"] = 0.4, ["PD1"] = 0.3, ["PV2"] = 0.3, ["NTE"] = 0.2, ["AIS"] = 0.8, ["AIL"] = 0.7,
        ["AIP"] = 0.7, ["AIG"] = 0.3, ["ERR"] = 0.0,
    };

    /// <summary>The usual repeat range of repeating segments.</summary>
    private static readonly Dictionary<string, (int Min, int Max)> RepeatRanges = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OBX"] = (1, 6), ["NK1"] = (1, 2), ["DG1"] = (1, 3), ["AL1"] = (1, 3), ["NTE"] = (1, 2),
        ["OBR"] = (1, 1), ["ORC"] = (1, 1), ["RGS"] = (1, 1), ["PID"] = (1, 1), ["PV1"] = (1, 1),
    };

    /// <summary>The default share of messages that carry the segment (0 to 1).</summary>
    /// <param name="segmentCode">The segment code.</param>
    /// <param name="optionality"><c>R</c> required, anything else optional.</param>
    /// <param name="groupPath">The groups the segment sits in; a segment deeper in optional groups is rarer.</param>
    public static double DefaultProbability(string segmentCode, string? optionality, string? groupPath)
    {
        if (string.Equals(optionality, "R", StringComparison.OrdinalIgnoreCase)) return 1.0;
        if (OptionalSegmentPresence.TryGetValue(segmentCode, out var presence)) return presence;
        // Each nesting level below the first group halves an unlisted segment's chance.
        var depth = string.IsNullOrEmpty(groupPath) ? 0 : groupPath.Count(c => c == '/');
        return 0.25 / (1 << depth);
    }

    /// <summary>The default (minimum, maximum) number of occurrences when the segment is present.</summary>
    /// <param name="segmentCode">The segment code.</param>
    /// <param name="repeatability"><c>Y</c> repeating, anything else once.</param>
    public static (int Min, int Max) DefaultRepeatRange(string segmentCode, string? repeatability, string? description)
    {
        if (!string.Equals(repeatability, "Y", StringComparison.OrdinalIgnoreCase)) return (1, 1);
        return RepeatRanges.TryGetValue(segmentCode, out var range) ? range : (1, 3);
    }
}
