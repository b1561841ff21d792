namespace Belrorex.Core.Domain.Conformance;

/// <summary>How much a conformance finding weighs.</summary>
public enum ConformanceFindingSeverity
{
    /// <summary>The resource or endpoint does not conform.</summary>
    Error,

    /// <summary>Conformant, but something the IG expects is absent.</summary>
    Warning,

    /// <summary>For the reader only.</summary>
    Information,
}

/// <summary>One thing a probe or walk found.</summary>
/// <param name="Severity">How much it weighs.</param>
/// <param name="Code">A stable code, e.g. <c>REQUIRED_ELEMENT_MISSING</c>.</param>
/// <param name="Message">What was found, for a reader.</param>
/// <param name="Path">The element path the finding is about, when there is one.</param>
public sealed record ConformanceFinding(
    ConformanceFindingSeverity Severity,
    string Code,
    string Message,
    string? Path = null);
