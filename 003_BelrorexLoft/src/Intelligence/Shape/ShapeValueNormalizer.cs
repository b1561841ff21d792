using System.Text;

namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Reduces a leaf's raw value to the structural pattern the shape table
/// keeps, per the rules of notes/shape_extraction.md §6.
/// </summary>
/// <remarks>
/// The single most important property is that this producer and
/// <c>LoftCommands.NormalizeForComparison</c> compute the same key from the
/// same raw value — two implementations agreeing by inspection is the drift
/// risk spec §6 names and golden vectors close.
/// </remarks>
internal sealed class ShapeValueNormalizer
{
    /// <summary>Above this raw length a value becomes <see cref="FreeTextToken"/>.</summary>
    public const int MaxRawLength = 24;

    /// <summary>Collapsed form of free text; unordered.</summary>
    public const string FreeTextToken = "TEXT";

    /// <summary>
    /// Normalizes one raw value into its structural pattern, independent
    /// of position.
    /// </summary>
    /// <param name="value">The raw leaf value, exactly as observed.</param>
    public string Normalize(string value)
    {
        // The cap is on raw length, so a 25-character value is TEXT whatever its content is.
        if (value.Length > MaxRawLength) return FreeTextToken;

        var pattern = new StringBuilder(value.Length);
        var i = 0;
        while (i < value.Length)
        {
            var ch = value[i];

            // char.IsDigit accepts any Unicode decimal digit, not only ASCII, so those digits also
            // fold into N runs.
            if (char.IsDigit(ch))
            {
                // Digits fold together: MRN 123456789 and MRN 987654321
                // are the same shape, not two (spec §6.2).
                var digits = RunLength(value, i, char.IsDigit);
                // Run lengths are kept: "MRN 12345" gives "A3 N5", and "MRN12345" gives "A3N5".
                pattern.Append('N').Append(digits);
                i += digits;
            }
            else if (char.IsLetter(ch))
            {
                var letters = RunLength(value, i, char.IsLetter);
                // Letter runs of one to four keep their length (for example "ab" gives A2); five
                // or more all become A+, so "Smith" and "Johnson" match.
                if (letters <= 4)
                {
                    pattern.Append('A').Append(letters);
                    i += letters;
                }
                else
                {
                    // Runs of five or more letters collapse together; short
                    // codes keep their length (spec §6.2).
                    pattern.Append("A+");
                    i += letters;
                }
            }
            else
            {
                // Structural punctuation is kept as-is: the deviation most
                // worth catching is `MRN 12345` becoming `MRN12345`.
                pattern.Append(ch);
                // Each punctuation or whitespace character is copied one at a time, so "12-34"
                // gives "N2-N2".
                i++;
            }
        }

        return pattern.ToString();
    }

    /// <summary>
    /// Counts the matching characters from start onward; it returns zero when start is at the end
    /// or the first character fails the predicate.
    /// </summary>
    private static int RunLength(string s, int start, Func<char, bool> predicate)
    {
        var length = 0;
        while (start + length < s.Length && predicate(s[start + length])) length++;
        return length;
    }
}
