using System.Text.Json;

namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>Reads the JSON arguments of an agent tool call.</summary>
public static class AgentToolArgs
{
    private static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// Parses the arguments; null or blank text gives an empty object. Malformed JSON throws
    /// <see cref="JsonException"/>.
    /// </summary>
    public static JsonElement Parse(string? argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(argumentsJson))
            return EmptyObject;
        using var document = JsonDocument.Parse(argumentsJson);
        return document.RootElement.Clone();
    }

    /// <summary>A non-blank string argument (numbers and booleans as their text), else null.</summary>
    public static string? GetString(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var value))
            return null;
        var text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => null
        };
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>An integer argument given as a number or a numeric string, else null.</summary>
    public static int? GetInt(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number;
        if (value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return null;
    }

    /// <summary>Cuts <paramref name="text"/> to at most <paramref name="maxChars"/> characters, marking the cut.</summary>
    public static string Truncate(string text, int maxChars)
    {
        const string marker = "\n… (truncated)";
        if (text.Length <= maxChars)
            return text;
        var keep = Math.Max(0, maxChars - marker.Length);
        return text[..keep] + marker;
    }
}
