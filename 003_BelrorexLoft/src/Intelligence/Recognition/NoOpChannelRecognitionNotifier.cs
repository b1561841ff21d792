namespace Belrorex.Loft.Intelligence.Recognition;

/// <summary>
/// Recognition notifier that discards every transition.
/// Useful for tests and for environments where no external alerting sink has been wired.
/// </summary>
public class NoOpChannelRecognitionNotifier : IChannelRecognitionNotifier
{
    /// <summary>
    /// Completes at once, so PublishTransitionAsync's catch never runs with this notifier.
    /// </summary>
    public Task NotifyTransitionAsync(ChannelRecognitionTransition transition, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
