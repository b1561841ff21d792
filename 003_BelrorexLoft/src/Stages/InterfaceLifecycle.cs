/*
 * Declares a correlator and the stages a message can pass through. The correlator records stage
 * events, returns one message lifecycle by interface id and control id, and enumerates every
 * lifecycle for an interface.
 */
using System.Runtime.CompilerServices;

namespace Belrorex.Loft.Stages;

public interface IStageCorrelator
{
    ValueTask RecordAsync(StageEvent evt, CancellationToken ct = default);
    ValueTask<MessageLifecycle?> GetAsync(string interfaceId, string controlId, CancellationToken ct = default);
    IAsyncEnumerable<MessageLifecycle> EnumerateAsync(string interfaceId, CancellationToken ct = default);
}

public enum InterfaceStage
{
    Received,
    InProcess,
    Processed,
    Failed,
    Acknowledged
}
