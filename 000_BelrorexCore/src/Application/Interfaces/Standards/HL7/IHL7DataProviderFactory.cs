namespace Belrorex.Core.Application.Interfaces.Standards.HL7;

/// <summary>
/// Hands out the HL7 v2 reference data (message structures, segments, data types and tables)
/// of one HL7 version.
/// </summary>
public interface IHL7DataProviderFactory
{
    /// <summary>True when reference data for <paramref name="version"/> (e.g. <c>2.5.1</c>) is held.</summary>
    bool IsVersionSupported(string version);

    /// <summary>The versions reference data is held for.</summary>
    IReadOnlyList<string> GetSupportedVersions();

    IHL7TriggerEventProvider GetTriggerEventProvider(string version);

    IHL7SegmentProvider GetSegmentProvider(string version);

    IHL7DataTypeProvider GetDataTypeProvider(string version);

    IHL7TableProvider GetTableProvider(string version);
}
