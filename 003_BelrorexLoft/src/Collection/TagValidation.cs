namespace Belrorex.Loft.Collection;

/// <summary>A single recorded refusal, with enough context to diagnose it.</summary>
public sealed record TagRefusal(string Key, TagRefusalReason Reason, string Message);

/// <summary>
/// The outcome of validating a producer tag map.
/// </summary>
/// <remarks>
/// There is deliberately no <c>Sanitized</c> or <c>Cleaned</c> result. A tag that had
/// to be repaired to be valid was not validated — it was rewritten, and the grouping
/// key then silently describes a tag value nobody asserted.
/// </remarks>
public sealed record TagValidationResult(
    bool Accepted,
    IReadOnlyDictionary<string, string> Tags,
    IReadOnlyList<TagRefusal> Refusals)
{
    /// <summary>The accepted form.</summary>
    public static TagValidationResult Accept(IReadOnlyDictionary<string, string> tags)
        => new(true, tags, Array.Empty<TagRefusal>());

    /// <summary>
    /// The refused form. Tags are EMPTY, not the subset that failed — a partially
    /// accepted group key is exactly the silent mutation this design exists to prevent.
    /// </summary>
    public static TagValidationResult Refuse(IReadOnlyList<TagRefusal> refusals)
        => new(false, new Dictionary<string, string>(StringComparer.Ordinal), refusals);
}
