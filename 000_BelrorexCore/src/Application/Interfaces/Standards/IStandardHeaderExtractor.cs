namespace Belrorex.Core.Application.Interfaces.Standards;

/// <summary>
/// Reads the routing header (message type, sending application) of a message of one standard.
/// </summary>
public interface IStandardHeaderExtractor
{
    /// <summary>Canonical lower-case name of the standard this extractor reads, e.g. <c>hl7</c>.</summary>
    string StandardName { get; }

    /// <summary>Reads the header of <paramref name="content"/>; absent fields come back null.</summary>
    StandardMessageHeader Extract(string content);
}
