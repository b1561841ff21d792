namespace Belrorex.Loft.Intelligence.Recognition;

/// <summary>
/// Accumulates supplied message shape candidates into per-channel recognition state.
/// </summary>
/// <remarks>
/// THREAD-SAFETY: Implementations MUST be safe for concurrent calls.
/// </remarks>
public interface IChannelRecognitionService
{
    /// <summary>Records one caller-supplied shape candidate for an interface.</summary>
    Task ObserveMessageAsync(
        string interfaceId,
        string standard,
        string rawContent,
        CancellationToken cancellationToken = default);

    /// <summary>Gets current recognition state for an interface, or a Learning placeholder.</summary>
    Task<ChannelRecognitionState> GetStateAsync(
        string interfaceId,
        CancellationToken cancellationToken = default);

    /// <summary>Lists persisted state by interface ID.</summary>
    Task<IReadOnlyList<ChannelRecognitionState>> ListStatesAsync(
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Persistence store for channel recognition state.
/// </summary>
public interface IChannelRecognitionStore
{
    /// <summary>Gets persisted state, or null when none exists.</summary>
    Task<ChannelRecognitionState?> GetAsync(
        string interfaceId,
        CancellationToken cancellationToken = default);

    /// <summary>Inserts or updates state keyed by interface ID.</summary>
    Task UpsertAsync(
        ChannelRecognitionState state,
        CancellationToken cancellationToken = default);

    /// <summary>Lists persisted recognition state.</summary>
    Task<IReadOnlyList<ChannelRecognitionState>> ListAsync(
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Notification sink for recognition lifecycle transitions.
/// </summary>
public interface IChannelRecognitionNotifier
{
    /// <summary>Emits a recognition transition summary.</summary>
    Task NotifyTransitionAsync(
        ChannelRecognitionTransition transition,
        CancellationToken cancellationToken = default);
}
