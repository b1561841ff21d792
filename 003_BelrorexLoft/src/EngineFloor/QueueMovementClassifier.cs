namespace Belrorex.Loft.EngineFloor;

/// <summary>
/// Classifies whether a channel's queue is moving from its depth, its depth change over the
/// window and the age of its oldest waiting message. Depth alone never decides: a deep queue
/// whose oldest message is young is moving, and a shallow one whose oldest message is older
/// than the stall age is stuck.
/// </summary>
public static class QueueMovementClassifier
{
    public static QueueMovementVerdict Classify(ChannelQueueState channel, EngineFloorThresholds thresholds)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(thresholds);

        TimeSpan? oldest = channel.OldestMessageAge.HasValue ? channel.OldestMessageAge.Value : null;
        if (!channel.Depth.HasValue)
        {
            return new QueueMovementVerdict(QueueMovement.Unknown, "The queue depth was not observed.", oldest);
        }

        var depth = channel.Depth.Value;
        if (depth <= 0)
        {
            return new QueueMovementVerdict(QueueMovement.Empty, "Nothing is waiting on the queue.", null);
        }

        if (channel.DepthChangeInWindow.HasValue && channel.DepthChangeInWindow.Value < 0)
        {
            return new QueueMovementVerdict(
                QueueMovement.Draining,
                $"{depth} message(s) are waiting and the depth fell by {-channel.DepthChangeInWindow.Value} over the window.",
                oldest);
        }

        if (oldest is not { } age)
        {
            return new QueueMovementVerdict(
                QueueMovement.Unknown,
                $"{depth} message(s) are waiting, the depth did not fall, and the age of the oldest was not observed.",
                null);
        }

        return age >= thresholds.QueueStallAge
            ? new QueueMovementVerdict(
                QueueMovement.ShallowButStuck,
                $"{depth} message(s) are waiting and the oldest has waited {age.TotalMinutes:0} minutes, " +
                $"longer than the {thresholds.QueueStallAge.TotalMinutes:0}-minute stall age.",
                age)
            : new QueueMovementVerdict(
                QueueMovement.DeepButMoving,
                $"{depth} message(s) are waiting and the oldest has waited only {age.TotalMinutes:0} minutes.",
                age);
    }
}
