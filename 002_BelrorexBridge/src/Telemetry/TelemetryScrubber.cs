using System.Text.RegularExpressions;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// The no-PHI check of a telemetry event: the name and property keys must be short identifiers,
/// enum values short tokens (no spaces, '@' or free text), and a paid-value event must meet its
/// contract (<see cref="PaidValueEventValidator"/>). An event that passes is forwarded unchanged.
/// </summary>
public static partial class TelemetryScrubber
{
    /// <summary>The outcome of <see cref="Scrub"/>.</summary>
    public sealed record ScrubResult(bool IsSafe, string? Reason, BelrorexTelemetryEvent Event);

    /// <summary>Checks an event; an unsafe event comes back with the reason.</summary>
    public static ScrubResult Scrub(BelrorexTelemetryEvent evt)
    {
        if (!Identifier().IsMatch(evt.Name))
            return new(false, "event name is not an identifier", evt);

        var paidValueError = PaidValueEventValidator.Validate(evt);
        if (paidValueError is not null)
            return new(false, paidValueError, evt);

        foreach (var (key, value) in evt.Properties ?? new Dictionary<string, TelemetryPropertyValue>())
        {
            if (!Identifier().IsMatch(key))
                return new(false, $"property key '{key}' is not an identifier", evt);
            if (value.Kind == TelemetryPropertyKind.Enum && !Token().IsMatch(value.AsEnum ?? string.Empty))
                return new(false, $"property '{key}' is not a bounded enum value", evt);
        }

        return new(true, null, evt);
    }

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_./:-]{0,127}$")]
    private static partial Regex Identifier();

    [GeneratedRegex("^[A-Za-z0-9_.:-]{1,64}$")]
    private static partial Regex Token();
}
