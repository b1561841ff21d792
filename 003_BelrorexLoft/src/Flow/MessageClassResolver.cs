using System.Text;

namespace Belrorex.Loft.Flow;

/// <summary>
/// Pure transformations into bounded keys, with bad or oversized input collapsing to
/// "unclassified" rather than minting a new row.
/// </summary>
public sealed class MessageClassResolver : IMessageClassResolver
{
    public const string UnclassifiedClass = "unclassified";
    public const string OverflowClass = "other";

    /// <summary>Longest token either function will produce before giving up on it.</summary>
    public const int MaxTokenLength = 24;

    public string Resolve(string standard, string? rawMessageType)
    {
        var raw = rawMessageType?.Trim();
        // Rejects before any parsing, so an oversized header never reaches a parser; the limit is
        // 3 × 24 = 72 characters after trimming.
        if (string.IsNullOrEmpty(raw) || raw.Length > MaxTokenLength * 3)
            return UnclassifiedClass;

        // A null or blank standard normalizes to an empty string and falls through to the generic
        // parser.
        return NormalizeStandard(standard) switch
        {
            "HL7V2" => ResolveHl7(raw),
            "FHIR" => ResolveFhir(raw),
            "NCPDP" => ResolveNcpdp(raw),
            "X12" => ResolveX12(raw),
            "CCDA" => ResolveCcda(raw),
            // Anything with no recognized parser still gets a bounded class.
            _ => ResolveGeneric(raw)
        };
    }

    public string ResolveSource(string? rawSource)
    {
        var raw = rawSource?.Trim();
        if (string.IsNullOrEmpty(raw))
            return "unknown";

        var token = KeepAllowed(raw, allowCaret: false);
        // Keeps the original case, unlike the generic type key. Over-long sources become
        // "unknown", not a truncated prefix.
        return token.Length is > 0 and <= MaxTokenLength ? token : "unknown";
    }

    public static string NormalizeStandard(string? standard)
        => standard?.Trim().ToUpperInvariant() ?? string.Empty;

    // HL7 message types are MSH-9 as it appears in the wire, e.g. "ADT^A01" or
    // "ORU^R01^ORU_R01". The first two components are kept; a trigger that is
    // empty or too long falls back to the bare message type.
    private static string ResolveHl7(string raw)
    {
        // Empty components are dropped before indexing. For example, "^A01" yields "A01" as the
        // message type, and "ORU^R01^ORU_R01" keeps only "ORU^R01".
        var parts = raw.Split(['^', '~'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return UnclassifiedClass;

        var messageType = KeepAllowed(parts[0], allowCaret: false).ToUpperInvariant();
        if (messageType.Length is 0 or > 8)
            return UnclassifiedClass;

        if (parts.Length == 1)
            return messageType;

        var trigger = KeepAllowed(parts[1], allowCaret: false).ToUpperInvariant();
        // A bad trigger still keeps the valid message type rather than discarding the whole
        // message.
        return trigger.Length is > 0 and <= 8 ? $"{messageType}^{trigger}" : messageType;
    }

    private static string ResolveFhir(string raw)
    {
        var token = KeepAllowed(raw, allowCaret: false);
        if (token.Length is 0 or > MaxTokenLength)
            return UnclassifiedClass;
        // Hyphens and underscores survive cleaning but are rejected here, because the type must
        // consist of letters only.
        return token.All(char.IsLetter) ? token : UnclassifiedClass;
    }

    private static string ResolveNcpdp(string raw)
    {
        var token = KeepAllowed(raw, allowCaret: false);
        if (token.Length is 0 or > MaxTokenLength)
            return UnclassifiedClass;
        return token.All(char.IsLetterOrDigit) ? token : UnclassifiedClass;
    }

    // Transaction sets are three digits plus an optional revision letter:
    // "270", "837", "276", "835".
    private static string ResolveX12(string raw)
    {
        // Separators are removed before the prefix check, so "X12-837" becomes "X12837" and then
        // "837".
        var token = KeepAllowed(raw, allowCaret: false).ToUpperInvariant()
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal);

        // A feed reporting its own format header rather than the bare number.
        if (token.StartsWith("X12", StringComparison.Ordinal))
            token = token[3..];

        var digits = new string([.. token.TakeWhile(char.IsDigit)]);
        // A run of exactly three digits is required. "8370" and "83" both become unclassified.
        if (digits.Length != 3)
            return UnclassifiedClass;

        var revision = token[digits.Length..];
        if (revision.Length == 0)
            return digits;
        return revision.Length == 1 && char.IsLetter(revision[0]) ? digits + revision : UnclassifiedClass;
    }

    private static string ResolveCcda(string raw)
    {
        var token = KeepAllowed(raw, allowCaret: false);
        if (token.Length is 0 or > MaxTokenLength)
            return UnclassifiedClass;
        return token.All(char.IsLetterOrDigit) ? token : UnclassifiedClass;
    }

    // Unrecognized standard, unknown dialect: still bound it, still strip anything
    // that could ride along in from a hostile or broken header.
    private static string ResolveGeneric(string raw)
    {
        // Caret is allowed only on this path; the named parsers split on it or strip it.
        var token = KeepAllowed(raw, allowCaret: true).ToUpperInvariant();
        return token.Length is > 0 and <= MaxTokenLength ? token : UnclassifiedClass;
    }

    // Strips everything except letters, digits, and the separators that are
    // genuinely part of real type codes. Deliberately blunt — this is defense in
    // depth against formatting and control characters, not an escaping routine.
    private static string KeepAllowed(string value, bool allowCaret)
    {
        // Letter and digit tests are Unicode-aware, so non-ASCII letters pass through.
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character) || character == '-' || character == '_'
                || (allowCaret && character == '^'))
            {
                builder.Append(character);
            }
        }
        return builder.ToString();
    }
}
