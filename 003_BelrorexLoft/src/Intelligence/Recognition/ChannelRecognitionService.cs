using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Configuration;

namespace Belrorex.Loft.Intelligence.Recognition;

/// <summary>
/// Observes per-channel traffic and keeps a lifecycle/recognition state per interface.
/// The hot path (<see cref="ObserveMessageAsync"/>) runs vendor detection only while the
/// channel is not yet recognized; once a channel is recognized, later calls just refresh
/// its counters and re-run detection on every 25th message.
/// </summary>
public class ChannelRecognitionService : IChannelRecognitionService
{
    /// <summary>
    /// Vendor-detection service used to classify individual messages.
    /// </summary>
    private readonly IVendorDetectionService _vendorDetection;

    private readonly IChannelRecognitionStore _store;
    private readonly IChannelRecognitionNotifier _notifier;
    private readonly ILogger<ChannelRecognitionService> _logger;

    public ChannelRecognitionService(
        IVendorDetectionService vendorDetection,
        IChannelRecognitionStore store,
        IChannelRecognitionNotifier notifier,
        ILogger<ChannelRecognitionService> logger)
    {
        _vendorDetection = vendorDetection;
        _store = store;
        _notifier = notifier;
        _logger = logger;
    }

    public async Task ObserveMessageAsync(
        string interfaceId,
        string standard,
        string rawContent,
        CancellationToken cancellationToken = default)
    {
        // Blank input is dropped before any store access, so it never counts toward
        // MessagesObserved and creates no state.
        if (string.IsNullOrWhiteSpace(interfaceId) || string.IsNullOrWhiteSpace(standard) || string.IsNullOrWhiteSpace(rawContent))
        {
            return;
        }

        ChannelRecognitionState? existing;
        try
        {
            existing = await _store.GetAsync(interfaceId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Never fail the hot path on a lookup error — recognition is best-effort.
            _logger.LogDebug(ex, "Recognition state lookup failed for {Interface}; skipping observation", interfaceId);
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Count includes this message, so a new channel starts at 1, and a stored count of 24
        // becomes 25 and falls through to a fresh detection.
        var observedCount = (existing?.MessagesObserved ?? 0) + 1;

        // Fast path: channel is already recognized. Just refresh its counters, except on
        // every 25th message, which falls through to a fresh detection.
        if (existing is not null
            && existing.Status == ChannelRecognitionStatus.Recognized
            && (observedCount % 25) != 0)
        {
            // The with-copy keeps vendor, confidence, profile and detection time unchanged; only
            // the counter and the last-seen time move on a refresh.
            ChannelRecognitionState touched = existing with
            {
                MessagesObserved = observedCount,
                LastObservedAt = now
            };
            try
            {
                await _store.UpsertAsync(touched, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Recognition state refresh failed for {Interface}", interfaceId);
            }
            return;
        }

        // Slow path: run vendor detection on THIS message to classify where the channel sits.
        // Recognized channels skip this unless we're sampling for a recognition flip (25-msg).
        Result<Core.Domain.Configuration.Entities.VendorSignature> detection;
        try
        {
            detection = await _vendorDetection.DetectFromMessageAsync(rawContent, standard).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Vendor detection threw for {Interface}; treating as transient miss", interfaceId);
            await PersistMissAsync(existing, interfaceId, standard, observedCount, now, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (!detection.IsSuccess)
        {
            await PersistMissAsync(existing, interfaceId, standard, observedCount, now, cancellationToken).ConfigureAwait(false);
            return;
        }

        var signature = detection.Value!;
        var confidence = signature.Confidence;
        // On a 25th-message sample, a recognized channel whose confidence now reads below 0.8
        // drops to Ambiguous, Learning or Unknown here.
        var newStatus = ClassifyConfidence(confidence, observedCount);

        var updated = new ChannelRecognitionState
        {
            InterfaceId = interfaceId,
            Status = newStatus,
            DetectedVendor = newStatus == ChannelRecognitionStatus.Recognized ? signature.Name : existing?.DetectedVendor,
            DetectedStandard = standard,
            Confidence = confidence,
            MatchedProfile = signature.MatchedPatternId ?? existing?.MatchedProfile,
            MessagesObserved = observedCount,
            FirstObservedAt = existing?.FirstObservedAt ?? now,
            LastDetectedAt = confidence >= ChannelRecognitionThresholds.AmbiguousConfidence ? now : existing?.LastDetectedAt,
            LastObservedAt = now
        };

        try
        {
            await _store.UpsertAsync(updated, cancellationToken).ConfigureAwait(false);

            // Logging and notification happen only after the upsert succeeds; if the upsert
            // throws, the catch below skips them both.
            if (IsMeaningfulTransition(existing?.Status, newStatus))
            {
                _logger.LogInformation(
                    "Channel {Interface} recognition transitioned: {OldStatus} -> {NewStatus} ({Vendor} @ {Confidence:P0})",
                    interfaceId, existing?.Status.ToString() ?? "(new)", newStatus, updated.DetectedVendor ?? "—", confidence);

                // A first observation is reported as coming from Learning, because there is no
                // prior status to send.
                await PublishTransitionAsync(interfaceId, existing?.Status ?? ChannelRecognitionStatus.Learning,
                    newStatus, updated.DetectedVendor, updated.MatchedProfile, confidence, now, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Recognition state upsert failed for {Interface}", interfaceId);
        }
    }

    public Task<ChannelRecognitionState?> GetStateAsync(string interfaceId, CancellationToken cancellationToken = default)
        => _store.GetAsync(interfaceId, cancellationToken);

    public Task<IReadOnlyList<ChannelRecognitionState>> ListStatesAsync(CancellationToken cancellationToken = default)
        => _store.ListAsync(cancellationToken);

    private static ChannelRecognitionStatus ClassifyConfidence(double confidence, int observedCount)
    {
        // 0.8 and above counts as Recognized, 0.3 and above as Ambiguous, and anything
        // lower as still-learning (or Unknown once we've seen enough traffic to commit
        // to "this is something we don't know").
        if (confidence >= ChannelRecognitionThresholds.RecognizedConfidence) return ChannelRecognitionStatus.Recognized;
        if (confidence >= ChannelRecognitionThresholds.AmbiguousConfidence) return ChannelRecognitionStatus.Ambiguous;
        // Low confidence is read as Learning for the first four messages. From the fifth message
        // on, the channel commits to Unknown.
        return observedCount >= ChannelRecognitionThresholds.MinObservationsBeforeUnknown
            ? ChannelRecognitionStatus.Unknown
            : ChannelRecognitionStatus.Learning;
    }

    private async Task PersistMissAsync(
        ChannelRecognitionState? existing,
        string interfaceId,
        string standard,
        int observedCount,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // A failed or throwing detection never promotes a channel. Recognized stays Recognized,
        // and any other status follows the same 5-message Learning/Unknown rule as low confidence.
        var status = existing?.Status == ChannelRecognitionStatus.Recognized
            ? ChannelRecognitionStatus.Recognized // a single miss should not demote a confident channel
            : observedCount >= ChannelRecognitionThresholds.MinObservationsBeforeUnknown
                ? ChannelRecognitionStatus.Unknown
                : ChannelRecognitionStatus.Learning;

        // A miss carries all earlier detection fields forward unchanged and only advances the
        // counter and the last-seen time.
        var updated = new ChannelRecognitionState
        {
            InterfaceId = interfaceId,
            Status = status,
            DetectedVendor = existing?.DetectedVendor,
            DetectedStandard = existing?.DetectedStandard ?? standard,
            Confidence = existing?.Confidence,
            MatchedProfile = existing?.MatchedProfile,
            MessagesObserved = observedCount,
            FirstObservedAt = existing?.FirstObservedAt ?? now,
            LastDetectedAt = existing?.LastDetectedAt,
            LastObservedAt = now
        };

        try
        {
            await _store.UpsertAsync(updated, cancellationToken).ConfigureAwait(false);

            if (IsMeaningfulTransition(existing?.Status, status))
            {
                // The stored confidence is passed through, which is null if the channel never had
                // a successful detection.
                await PublishTransitionAsync(interfaceId, existing?.Status ?? ChannelRecognitionStatus.Learning,
                    status, updated.DetectedVendor, updated.MatchedProfile, updated.Confidence, now, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Recognition miss persist failed for {Interface}", interfaceId);
        }
    }

    /// <summary>
    /// Suppresses non-moves that would otherwise produce a transition event
    /// (e.g. Learning -> Learning). A first observation counts as a transition
    /// only when it lands in a state other than Learning.
    /// </summary>
    private static bool IsMeaningfulTransition(ChannelRecognitionStatus? prior, ChannelRecognitionStatus current)
        => prior is null ? current != ChannelRecognitionStatus.Learning : prior.Value != current;

    private async Task PublishTransitionAsync(
        string interfaceId,
        ChannelRecognitionStatus fromStatus,
        ChannelRecognitionStatus toStatus,
        string? detectedVendor,
        string? matchedProfile,
        double? confidence,
        DateTimeOffset observedAt,
        CancellationToken cancellationToken)
    {
        try
        {
            // Notifier failures are logged and swallowed, so a broken sink never undoes the state
            // already persisted.
            await _notifier.NotifyTransitionAsync(
                new ChannelRecognitionTransition
                {
                    InterfaceId = interfaceId,
                    FromStatus = fromStatus,
                    ToStatus = toStatus,
                    DetectedVendor = detectedVendor,
                    MatchedProfile = matchedProfile,
                    Confidence = confidence,
                    ObservedAt = observedAt
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Recognition transition notification failed for {Interface}: {From} -> {To}", interfaceId, fromStatus, toStatus);
        }
    }
}
