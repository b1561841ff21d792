namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Extracts a <see cref="MessageShape"/> from one message of a given wire standard.
/// </summary>
/// <remarks>
/// THREAD-SAFETY: Implementations must be safe to call concurrently; a resolved
/// instance is shared for the process lifetime.
/// </remarks>
public interface IMessageShapeExtractor
{
    /// <summary>The wire standard this extractor handles (e.g. Hl7V2, Fhir).</summary>
    string Standard { get; }

    /// <summary>
    /// Extracts the shape of <paramref name="content"/>. Never throws: malformed or
    /// pathological content yields a partial shape with <see cref="MessageShape.Coverage"/>
    /// describing how far extraction got.
    /// </summary>
    MessageShape Extract(string content);
}
