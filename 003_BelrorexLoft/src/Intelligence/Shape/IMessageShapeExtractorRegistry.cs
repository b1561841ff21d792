namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Resolves the registered <see cref="IMessageShapeExtractor"/> for a wire standard.
/// </summary>
/// <remarks>
/// Callers that extract per message (learning recorders, canary probes) resolve their
/// extractor here once and hold the reference — never re-resolve per message, and never
/// treat an unregistered standard as an error on the stream (it is undecodable, not a
/// failure). The registry never terminates on a bad registration.
/// </remarks>
public interface IMessageShapeExtractorRegistry
{
    /// <summary>
    /// The extractor for <paramref name="standard"/>, or null when none is registered.
    /// Standard names match <see cref="IMessageShapeExtractor.Standard"/>
    /// (<see cref="WireStandards"/> carries the canonical values).
    /// </summary>
    IMessageShapeExtractor? For(string standard);

    /// <summary>The standards with a registered extractor.</summary>
    IReadOnlyCollection<string> SupportedStandards { get; }
}
