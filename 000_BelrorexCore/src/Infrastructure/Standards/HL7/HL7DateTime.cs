using System.Globalization;
using System.Text.RegularExpressions;

namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>
/// An HL7 v2 date or date/time (<c>YYYY[MM[DD[HH[MM[SS[.S…]]]]]][+/-ZZZZ]</c>) with the precision
/// it was written in, so a shifted value is written back in the same form.
/// </summary>
public readonly record struct HL7DateTime(DateTime Value, int Digits, string Fraction, string Offset)
{
    private static readonly Regex Pattern = new(
        @"^(?<d>\d{4}(\d{2}(\d{2}(\d{2}(\d{2}(\d{2})?)?)?)?)?)(?<f>\.\d{1,4})?(?<z>[+-]\d{4})?$",
        RegexOptions.Compiled);

    /// <summary>Reads a date or date/time; false when <paramref name="text"/> is not one or names no real day.</summary>
    public static bool TryParse(string? text, out HL7DateTime result)
    {
        result = default;
        if (string.IsNullOrEmpty(text)) return false;
        var match = Pattern.Match(text);
        if (!match.Success) return false;
        var digits = match.Groups["d"].Value;
        // Absent parts are the start of the period: 2024 is 2024-01-01 00:00:00.
        var full = digits + "0101000000"[Math.Max(0, digits.Length - 4)..];
        if (!DateTime.TryParseExact(full[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
            return false;
        result = new HL7DateTime(value, digits.Length, match.Groups["f"].Value, match.Groups["z"].Value);
        return true;
    }

    /// <summary>Writes a date/time in the given precision (4 to 14 digits).</summary>
    public static string Format(DateTime value, int digits = 14) =>
        value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)[..Math.Clamp(digits, 4, 14)];

    /// <summary>The value moved by <paramref name="shift"/>, written in its original precision.</summary>
    public string Shift(TimeSpan shift) => Format(Value + shift, Digits) + (Digits == 14 ? Fraction : string.Empty) + Offset;
}
