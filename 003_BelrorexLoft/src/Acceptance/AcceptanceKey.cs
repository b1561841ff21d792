/*
 * Names an acceptance series by interface, partner, standard and message class, writes it as a
 * four-string JSON array, and parses either that array or a pipe-separated form.
 */
using System.Text.Json;

namespace Belrorex.Loft.Acceptance;

public sealed record AcceptanceKey(string InterfaceId, string Partner, string Standard, string MessageClass)
{
    public const string UnknownPartner = "unknown";

    public override string ToString() => JsonSerializer.Serialize(new[] { InterfaceId, Partner, Standard, MessageClass });

    public static AcceptanceKey? Parse(string value)
    {
        // Blank input or input over 8192 characters yields null without parsing.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 8192)
            return null;
        if (value.StartsWith("[", StringComparison.Ordinal))
            try
            {
                var parts = JsonSerializer.Deserialize<string[]>(value, new JsonSerializerOptions { MaxDepth = 2 });
                return parts is { Length: 4 } && parts.All(static p => p is not null) ? new AcceptanceKey(parts[0]!, parts[1]!, parts[2]!, parts[3]!) : null;
            }
            catch (JsonException) { }

        // Also reached when bracketed text is not valid JSON; anything that does not split into
        // exactly four parts gives null.
        var legacy = value.Split('|');
        return legacy.Length == 4 ? new AcceptanceKey(legacy[0], legacy[1], legacy[2], legacy[3]) : null;
    }
}
