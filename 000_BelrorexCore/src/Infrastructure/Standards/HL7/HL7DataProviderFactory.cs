using Belrorex.Core.Application.Interfaces.Standards.HL7;

namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>
/// Serves the shipped HL7 v2 reference data per version. Every version listed in the data shares
/// its definitions.
/// </summary>
public sealed class HL7DataProviderFactory : IHL7DataProviderFactory
{
    private readonly HL7ReferenceData _data;

    public HL7DataProviderFactory() : this(HL7ReferenceData.Shared)
    {
    }

    public HL7DataProviderFactory(HL7ReferenceData data) => _data = data;

    public bool IsVersionSupported(string version) => _data.IsVersionSupported(version);

    public IReadOnlyList<string> GetSupportedVersions() => _data.Versions;

    public IHL7TriggerEventProvider GetTriggerEventProvider(string version) => For(version);

    public IHL7SegmentProvider GetSegmentProvider(string version) => For(version);

    public IHL7DataTypeProvider GetDataTypeProvider(string version) => For(version);

    public IHL7TableProvider GetTableProvider(string version) => For(version);

    private HL7VersionDataProvider For(string version) => new(_data, version);
}
