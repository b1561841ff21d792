namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>
/// A validated unescaped SQL identifier safe for query composition.
/// </summary>
public sealed record SqlIdentifier
{
    /// <summary>Validates <paramref name="identifier"/> as an ASCII identifier.</summary>
    public SqlIdentifier(string identifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        // && binds tighter than ||, so this rejects names over 128 characters or names starting
        // with a digit or symbol: "1col" fails, "_col" passes.
        if (identifier.Length > 128 || !char.IsAsciiLetter(identifier[0]) && identifier[0] != '_')
        {
            throw new ArgumentException(
                "SQL identifiers must start with an ASCII letter or underscore and be at most 128 characters.",
                nameof(identifier));
        }
        foreach (var character in identifier)
        {
            // Quotes, spaces and semicolons never pass, so Value needs no escaping.
            if (!char.IsAsciiLetterOrDigit(character) && character != '_')
            {
                throw new ArgumentException(
                    "SQL identifiers may contain only ASCII letters, digits and underscores.",
                    nameof(identifier));
            }
        }
        Value = identifier;
    }

    /// <summary>Validated identifier text.</summary>
    public string Value { get; }
}
