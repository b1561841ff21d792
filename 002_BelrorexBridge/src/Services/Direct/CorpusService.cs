using Belrorex.Core;
using Belrorex.Loft.Data;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>The corpus of messages Loft has recorded for an interface.</summary>
public sealed class CorpusService
{
    private readonly ILoftRepository _repository;

    public CorpusService(ILoftRepository repository) => _repository = repository;

    /// <summary>Up to <paramref name="limit"/> recorded messages of the interface, optionally of one message type.</summary>
    public Task<Result<IReadOnlyList<MessageRecord>>> GetMessagesAsync(
        Guid interfaceId, string? messageType, int limit, CancellationToken ct = default) =>
        _repository.GetMessagesAsync(new MessageQuery
        {
            InterfaceId = interfaceId,
            MessageType = messageType,
            Limit = limit,
        }, ct);
}
