namespace Belrorex.Core.Application.Interfaces.Standards;

/// <summary>
/// A healthcare messaging standard's validation plugin: recognises messages of its standard
/// so callers can pick the standard to validate a message against.
/// </summary>
public interface IStandardValidationPlugin
{
    /// <summary>Canonical lower-case name of the standard, e.g. <c>hl7</c>, <c>fhir</c>, <c>x12</c>.</summary>
    string StandardName { get; }

    /// <summary>True when <paramref name="content"/> is a message of this standard.</summary>
    bool CanHandle(string content);
}
