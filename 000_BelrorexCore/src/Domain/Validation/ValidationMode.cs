namespace Belrorex.Core.Domain.Validation;

/// <summary>
/// How strictly a message is held to its standard. Conformance and Strict report every breach
/// of the definitions as an error; Compatibility, Lenient and Live accept what receiving systems
/// commonly tolerate (data-type and length breaches, unknown segments) as warnings.
/// </summary>
public enum ValidationMode
{
    /// <summary>Full conformance to the standard's definitions.</summary>
    Conformance,

    /// <summary>What a typical receiver accepts; format breaches are warnings.</summary>
    Compatibility,

    /// <summary>A monitored source configured as strict: the same rules as Conformance.</summary>
    Strict,

    /// <summary>A monitored source configured as lenient: the same rules as Compatibility.</summary>
    Lenient,

    /// <summary>A message re-checked in flight (e.g. after a healing rule); the same rules as Compatibility.</summary>
    Live
}
