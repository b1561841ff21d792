using System.Text.RegularExpressions;
using Belrorex.Loft.Intelligence.Cloud;

namespace Belrorex.Loft.Collection;

/// <summary>
/// Decides whether a candidate tag set may be attached to a telemetry signal,
/// returning every refusal rather than the first one found.
/// </summary>
/// <remarks>
/// <para>Every refusal path resolves to nothing more than a
/// <see cref="TagRefusal" /> naming the failing key. A rejected value
/// appears in no exception message, no log line, and no result, so passing a
/// secret through this validator cannot leak it through the validator.</para>
/// </remarks>
public sealed class CanonicalTagValidator : ICanonicalTagValidator
{
    /// <summary>The longest value a tag may hold.</summary>
    public const int MaxValueLength = 96;

    /// <summary>
    /// No dimension is ever a sentence. A value that has become a long
    /// descriptive phrase has stopped being an identifier, and a tag that can
    /// hold one is a place free text collects.
    /// </summary>
    public const int MaxValueTokens = 3;

    /// <summary>
    /// This is applied only to the normalised value, which is trimmed, lower-cased and has
    /// whitespace folded to '_'. So "Lab Results" arrives as "lab_results" and passes. Trimming
    /// also leaves no trailing newline for the '$' anchor to accept.
    /// </summary>
    private static readonly Regex PermittedValue = new(
        @"^[a-z0-9][a-z0-9._:-]*$",
        RegexOptions.Compiled);

    /// <summary>
    /// A run of any length becomes one underscore: "a \t b" becomes "a_b".
    /// </summary>
    private static readonly Regex WhitespaceRun = new(@"\s+", RegexOptions.Compiled);

    private readonly IPhiScanner? _phiScanner;
    private readonly TagCardinalityBudget _budget;

    /// <summary>
    /// Initialises a validator over a per-deployment cardinality budget. The
    /// PHI scanner is optional, because the vocabulary check refuses every
    /// reviewed-out name without it; the scan is a second check over the
    /// values that did pass.
    /// </summary>
    /// <param name="budget">The distinct-value ceilings this validator charges.</param>
    /// <param name="phiScanner">The optional content scanner.</param>
    /// <exception cref="ArgumentNullException"><paramref name="budget" /> is <c>null</c>.</exception>
    public CanonicalTagValidator(TagCardinalityBudget budget, IPhiScanner? phiScanner = null)
    {
        _budget = budget ?? throw new ArgumentNullException(nameof(budget));
        _phiScanner = phiScanner;
    }

    /// <summary>
    /// Validates the tags Loft itself derives for a signal.
    /// </summary>
    /// <param name="identity">The derived tag bundle.</param>
    /// <returns>The accepted set or every refusal at once.</returns>
    public TagValidationResult Validate(CanonicalIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return Validate(identity.ToTags());
    }

    /// <inheritdoc />
    public TagValidationResult Validate(IReadOnlyDictionary<string, string> candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        var refusals = new List<TagRefusal>();
        // Keys here are always the canonical lower-case spellings. A candidate holding both "Host"
        // and "host" therefore ends with one entry, the value enumerated last.
        var accepted = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var (rawKey, rawValue) in candidate)
        {
            // A null key becomes empty and is refused as unknown. Refusals record this folded key,
            // not the caller's spelling.
            var key = (rawKey ?? string.Empty).Trim().ToLowerInvariant();

            // This is checked before the vocabulary, so a refused name gets its own reason rather
            // than the generic unknown-key one.
            if (CanonicalTagKeys.IsRefused(key))
            {
                refusals.Add(new TagRefusal(
                    key,
                    TagRefusalReason.RefusedKey,
                    $"'{key}' is refused by name: it identifies a person, a message, a path, or a secret. "
                    + "Put it in the local detail record, not in a tag."));
                continue;
            }

            var descriptor = CanonicalTagKeys.Find(key);
            if (descriptor is null)
            {
                refusals.Add(new TagRefusal(
                    key,
                    TagRefusalReason.UnknownKey,
                    $"'{key}' is not in the canonical tag vocabulary. The vocabulary is closed; "
                    + "adding a dimension is a contract change, not a caller decision."));
                continue;
            }

            // A value with more than a handful of words is a sentence, and a
            // sentence in a metric tag is how SQL, router syntax, and patient
            // identifiers normally reach an observability store by accident.
            // Refused on shape first, so the message is never echoed.
            if (ExceedsTokenLimit(rawValue))
            {
                refusals.Add(new TagRefusal(
                    key,
                    TagRefusalReason.ContentShapedValue,
                    $"'{key}' has a value of more than {MaxValueTokens} words. A dimension is a label; "
                    + "a value that reads as a sentence is content and does not belong in a tag."));
                continue;
            }

            // This must follow the token check. Normalising folds words into underscores, after
            // which "lab results feed east" would read as one token.
            var value = Normalize(rawValue);
            // Length is measured after normalisation. A null or blank value normalises to empty
            // and is refused here.
            if (string.IsNullOrEmpty(value) || value.Length > MaxValueLength || !PermittedValue.IsMatch(value))
            {
                refusals.Add(new TagRefusal(
                    key,
                    TagRefusalReason.MalformedValue,
                    $"'{key}' has a value outside the permitted shape "
                    + $"(1-{MaxValueLength} characters, at most {MaxValueTokens} words, "
                    + "lower-case alphanumerics and '.', '_', ':', '-')."));
                continue;
            }

            // This runs only when a scanner was supplied, and it sees the normalised value, not
            // the raw one.
            if (_phiScanner?.ContainsPhi(value) == true)
            {
                refusals.Add(new TagRefusal(
                    key,
                    TagRefusalReason.ContentShapedValue,
                    $"'{key}' has a value the PHI scanner flagged as identifier-shaped."));
                continue;
            }

            accepted[descriptor.Key] = value;
        }

        // Every entry of All is required here. A key whose value was refused above is absent from
        // accepted, so it also draws a missing-key refusal.
        foreach (var descriptor in CanonicalTagKeys.All)
        {
            if (!accepted.ContainsKey(descriptor.Key))
            {
                refusals.Add(new TagRefusal(
                    descriptor.Key,
                    TagRefusalReason.MissingRequiredKey,
                    $"'{descriptor.Key}' is required on every signal. A partially tagged signal "
                    + "correlates to the wrong thing rather than to nothing."));
            }
        }

        // The budget is charged last and charged once per key, only for a set
        // that is otherwise sound, so a malformed brand-new key does not
        // consume a slot in front of a legitimate one.
        if (refusals.Count == 0)
        {
            foreach (var (key, value) in accepted)
            {
                if (!_budget.TryAdmit(key, value))
                {
                    refusals.Add(new TagRefusal(
                        key,
                        TagRefusalReason.CardinalityCeilingExceeded,
                        $"'{key}' is at its distinct-value ceiling of {_budget.CeilingFor(key)} for this "
                        + "deployment. A new value is refused rather than admitted, because an unbounded "
                        + "dimension costs storage and query time on every other series."));
                }
            }
        }

        // Accepted values are the normalised forms, keyed by their canonical spelling.
        return refusals.Count > 0
            ? TagValidationResult.Refuse(refusals)
            : TagValidationResult.Accept(accepted);
    }

    /// <summary>Whitespace-separated word count; an empty value has none.</summary>
    internal static bool ExceedsTokenLimit(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value!.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries).Length > MaxValueTokens;

    /// <summary>Trims and lower-cases, and folds internal whitespace to an underscore.</summary>
    internal static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : WhitespaceRun.Replace(value.Trim(), "_").ToLowerInvariant();
}
