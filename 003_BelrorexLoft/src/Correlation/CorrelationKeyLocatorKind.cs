namespace Belrorex.Loft.Correlation;

/// <summary>
/// Where an interface gets its correlation key from. Declared per interface rather than
/// assumed: a path into the message, a metadata key, or a literal.
/// </summary>
public enum CorrelationKeyLocatorKind
{
    /// <summary>
    /// Explicit values keep stored locator kinds stable.
    /// </summary>
    Hl7Path = 0,
    MetadataKey = 1,
    Literal = 2
}
