using System.Text.Json;
using Belrorex.Core.Domain.Standards.HL7;

namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>
/// The HL7 v2 reference data shipped with the engine (<c>Data/hl7-v2.json</c>, embedded): message
/// structures, segments with their fields, data types and tables, for the versions it lists.
/// Loaded once and shared; read-only.
/// </summary>
public sealed class HL7ReferenceData
{
    private const string ResourceFile = "hl7-v2.json";

    private static readonly Lazy<HL7ReferenceData> SharedInstance = new(Load);

    private readonly Dictionary<string, HL7TriggerEvent> _messages;
    private readonly Dictionary<string, HL7SegmentDefinition> _segments;
    private readonly Dictionary<string, HL7DataTypeDefinition> _dataTypes;
    private readonly Dictionary<int, HL7TableDefinition> _tables;

    private HL7ReferenceData(
        IReadOnlyList<string> versions,
        IEnumerable<HL7TriggerEvent> messages,
        IEnumerable<HL7SegmentDefinition> segments,
        IEnumerable<HL7DataTypeDefinition> dataTypes,
        IEnumerable<HL7TableDefinition> tables)
    {
        Versions = versions;
        _segments = segments.ToDictionary(s => s.Code, StringComparer.OrdinalIgnoreCase);
        _dataTypes = dataTypes.ToDictionary(d => d.Code, StringComparer.OrdinalIgnoreCase);
        _tables = tables.ToDictionary(t => t.Id);
        // Each segment of a structure is named after its definition, so callers see the name
        // without a second lookup; groups keep their group name.
        _messages = messages
            .Select(m => m with
            {
                Segments = m.Segments
                    .Select(s => s with
                    {
                        SegmentDesc = s.IsGroup
                            ? s.SegmentCode
                            : _segments.TryGetValue(s.SegmentCode, out var def) ? def.Name : s.SegmentCode
                    })
                    .ToList()
            })
            .ToDictionary(m => m.Code, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The reference data loaded from the embedded file.</summary>
    public static HL7ReferenceData Shared => SharedInstance.Value;

    /// <summary>The HL7 versions the definitions are held for.</summary>
    public IReadOnlyList<string> Versions { get; }

    /// <summary>The message structures, keyed by structure code (<c>ADT_A01</c>).</summary>
    public IReadOnlyCollection<HL7TriggerEvent> Messages => _messages.Values;

    public bool IsVersionSupported(string? version) =>
        version is not null && Versions.Contains(version.Trim(), StringComparer.Ordinal);

    /// <summary>
    /// The structure of a message type written either way: <c>ADT^A01</c>, <c>ADT_A01</c> or
    /// <c>ADT^A01^ADT_A01</c> (the structure component wins when it is held).
    /// </summary>
    public HL7TriggerEvent? FindMessage(string? messageType)
    {
        if (string.IsNullOrWhiteSpace(messageType)) return null;
        var parts = messageType.Trim().Split('^');
        if (parts.Length >= 3 && _messages.TryGetValue(parts[2], out var byStructure)) return byStructure;
        var code = parts.Length >= 2 ? $"{parts[0]}_{parts[1]}" : parts[0];
        return _messages.TryGetValue(code, out var message) ? message : null;
    }

    public HL7SegmentDefinition? FindSegment(string code) =>
        _segments.TryGetValue(code, out var segment) ? segment : null;

    public HL7DataTypeDefinition? FindDataType(string code) =>
        _dataTypes.TryGetValue(code, out var dataType) ? dataType : null;

    public HL7TableDefinition? FindTable(int id) =>
        _tables.TryGetValue(id, out var table) ? table : null;

    private static HL7ReferenceData Load()
    {
        using var stream = ReferenceDataJson.Open(ResourceFile);
        var file = JsonSerializer.Deserialize<ReferenceFile>(stream, ReferenceDataJson.Options)
            ?? throw new InvalidDataException("The HL7 reference data file is empty.");
        return new HL7ReferenceData(file.Versions, file.Messages, file.Segments, file.DataTypes, file.Tables);
    }

    private sealed record ReferenceFile(
        List<string> Versions,
        List<HL7TriggerEvent> Messages,
        List<HL7SegmentDefinition> Segments,
        List<HL7DataTypeDefinition> DataTypes,
        List<HL7TableDefinition> Tables);
}
