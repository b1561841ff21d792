using Belrorex.Core.Application.Interfaces.Standards.HL7;
using Belrorex.Core.Domain.Standards.HL7;

namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>
/// The reference data of one HL7 version. A version the data does not hold answers every lookup
/// with an <c>UNSUPPORTED_VERSION</c> failure.
/// </summary>
public sealed class HL7VersionDataProvider :
    IHL7TriggerEventProvider, IHL7SegmentProvider, IHL7DataTypeProvider, IHL7TableProvider
{
    private readonly HL7ReferenceData _data;
    private readonly string _version;

    public HL7VersionDataProvider(HL7ReferenceData data, string version)
    {
        _data = data;
        _version = version;
    }

    public Task<Result<IReadOnlyList<string>>> GetAvailableTriggerEventsAsync()
    {
        if (Unsupported() is { } error) return Task.FromResult(Result<IReadOnlyList<string>>.Failure(error));
        IReadOnlyList<string> codes = _data.Messages.Select(m => m.Code).OrderBy(c => c, StringComparer.Ordinal).ToList();
        return Task.FromResult(Result<IReadOnlyList<string>>.Success(codes));
    }

    public Task<Result<HL7TriggerEvent>> GetTriggerEventAsync(string code) =>
        Task.FromResult(Find(_data.FindMessage(code), "MESSAGE_TYPE_NOT_FOUND", $"HL7 v{_version} has no message structure '{code}'."));

    public Task<Result<HL7SegmentDefinition>> GetSegmentAsync(string code) =>
        Task.FromResult(Find(_data.FindSegment(code), "SEGMENT_NOT_FOUND", $"HL7 v{_version} has no segment '{code}'."));

    public Task<Result<HL7DataTypeDefinition>> GetDataTypeAsync(string code) =>
        Task.FromResult(Find(_data.FindDataType(code), "DATA_TYPE_NOT_FOUND", $"HL7 v{_version} has no data type '{code}'."));

    public Task<Result<HL7TableDefinition>> GetTableAsync(int tableId) =>
        Task.FromResult(Find(_data.FindTable(tableId), "TABLE_NOT_FOUND", $"HL7 v{_version} has no table {tableId:D4}."));

    private Result<T> Find<T>(T? value, string code, string message) where T : class
    {
        if (Unsupported() is { } error) return Result<T>.Failure(error);
        return value is null ? Result<T>.Failure(Error.Create(code, message)) : Result<T>.Success(value);
    }

    private Error? Unsupported() => _data.IsVersionSupported(_version)
        ? null
        : Error.Create("UNSUPPORTED_VERSION", $"HL7 version '{_version}' is not supported.");
}
