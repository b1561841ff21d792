/*
 * Flags repeated control IDs and results that arrive before their orders, per interface, without
 * delaying ingestion. Each call queues a background task that waits for the previous call's task,
 * so messages are examined in arrival order even though the stage returns at once. Fields are read
 * from raw segment text, per-interface memory lives in InterfaceSequenceState, and alerts go to
 * the registry and then to history. Two latches keyed by interface and identifier keep repeats
 * from alerting again.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Anomaly;

namespace Belrorex.Loft.Processing;

/// <summary>
/// Per-message engine diagnostics that need context across messages: duplicate
/// deliveries (MSH-10 resent) and out-of-order arrivals (an ORU before the ORM
/// that placed its order, for engines delivering in completion order). Per-interface
/// state is bounded; alerts flow through the registry — the same emission surface
/// as the batch analyzer — latched per interface so each episode speaks once.
/// </summary>
public sealed class MessageSequenceStage : ILoftProcessingStage
{
    private const int DefaultCap = 5000;

    private readonly IAlertProviderRegistry _alertRegistry;
    private readonly IAlertHistorySink _alertHistory;
    private readonly ILogger<MessageSequenceStage> _logger;
    private readonly int _cap;

    /// <summary>Test seam: the last alert dispatch, awaited deterministically.</summary>
    internal Task? LastDispatch { get; private set; }

    public MessageSequenceStage(
        IAlertProviderRegistry alertRegistry,
        IAlertHistorySink alertHistory,
        ILogger<MessageSequenceStage> logger)
        : this(alertRegistry, alertHistory, logger, DefaultCap)
    {
    }

    internal MessageSequenceStage(
        IAlertProviderRegistry alertRegistry,
        IAlertHistorySink alertHistory,
        ILogger<MessageSequenceStage> logger,
        int cap)
    {
        _alertRegistry = alertRegistry ?? throw new ArgumentNullException(nameof(alertRegistry));
        _alertHistory = alertHistory ?? throw new ArgumentNullException(nameof(alertHistory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A zero or negative cap falls back to 5000, so state can never be sized to hold nothing.
        _cap = cap > 0 ? cap : DefaultCap;
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostValidation;
    public int Order => 110;

    /// <summary>
    /// Entries are only added, one per distinct interface id, and are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, InterfaceSequenceState> _byInterface =
        new(StringComparer.Ordinal);
    private readonly EpisodeLatch _duplicateLatch = new();
    private readonly EpisodeLatch _sequenceLatch = new();
    private readonly object _dispatchGate = new();
    private Task _dispatchTail = Task.CompletedTask;

    public Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        var interfaceId = context.Message.InterfaceId;
        var content = context.Content;
        var trackOrderLinkage = context.TrackOrderLinkage;
        var emitAlerts = context.EmitAlerts;

        // Detection runs off the ingestion path and the method returns at once, so a slow alert
        // provider never delays the message. The locals above are captured first so the task never
        // reads the context after the pipeline moves on.
        // Each dispatch waits for the one before it, so messages are examined in arrival order.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Swapping the tail under the lock chains each dispatch onto exactly one predecessor, even
        // when calls race.
        Task previous;
        lock (_dispatchGate)
        {
            previous = _dispatchTail;
            _dispatchTail = done.Task;
        }

        LastDispatch = Task.Run(async () =>
        {
            try
            {
                // The previous task is a TaskCompletionSource task that is only ever completed
                // with TrySetResult, so awaiting it never throws.
                await previous;

                var state = _byInterface.GetOrAdd(interfaceId, _ => new InterfaceSequenceState(_cap));

                var controlId = ExtractField(content, "MSH", 10);
                var trigger = ExtractTrigger(content);
                if (!string.IsNullOrEmpty(controlId))
                {
                    // A brand-new id can push the oldest id out, and that evicted id's count is
                    // forgotten.
                    var (count, evicted) = state.RecordControlId(controlId);
                    if (evicted != null)
                    {
                        // An evicted id's episode is over — re-arm the latch.
                        _duplicateLatch.Clear(interfaceId + "|" + evicted);
                    }

                    // The id is recorded even when alerts are off, so counts stay accurate if
                    // alerting is turned on later.
                    if (emitAlerts && count > 1)
                    {
                        await RaiseDuplicateAsync(interfaceId, controlId, count);
                    }
                }

                if (trackOrderLinkage)
                {
                    // MSH-9 must start with the code and a caret, so "ORM^O01" matches but a bare
                    // "ORM" does not.
                    if (IsTrigger(trigger, "ORM") || IsTrigger(trigger, "ORD"))
                    {
                        var placer = ExtractPlacer(content);
                        if (!string.IsNullOrEmpty(placer))
                        {
                            state.RecordPlacer(placer);
                        }
                    }
                    else if (IsTrigger(trigger, "ORU"))
                    {
                        var placer = ExtractPlacer(content);
                        // An ORU whose placer was evicted from the bounded set counts as unseen
                        // and is reported like a true early arrival.
                        if (emitAlerts && !string.IsNullOrEmpty(placer) && !state.HasSeenPlacer(placer))
                        {
                            await RaiseSequenceViolationAsync(interfaceId, placer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from an alert provider, is logged at debug level and
                // skips the rest of this message's checks.
                _logger.LogDebug(ex, "Sequence stage skipped for {Interface}", interfaceId);
            }
            finally
            {
                // Completing in finally releases the next queued dispatch even when this one
                // failed.
                done.TrySetResult();
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    private async Task RaiseDuplicateAsync(string interfaceId, string controlId, int count)
    {
        // The key joins the interface and control id, so the same id on two interfaces latches
        // separately.
        if (!_duplicateLatch.TryFire(interfaceId + "|" + controlId))
        {
            return;
        }

        var alert = new LoftAlert
        {
            FilePath = interfaceId,
            Severity = "Warning",
            Summary = $"Duplicate delivery on {interfaceId}: control ID {controlId} seen {count}x",
            Timestamp = DateTime.UtcNow,
            ErrorCount = 0,
            WarningCount = 1,
            AlertKind = "duplicate-delivery",
            InterfaceId = interfaceId,
            Details =
            {
                $"MSH-10 {controlId} redelivered ({count} copies) — engine redelivery storm; downstream double-counts."
            }
        };

        // The send gets CancellationToken.None because the stage's token is never carried into the
        // background task.
        await _alertRegistry.SendAlertToAllAsync(alert, CancellationToken.None);
        await _alertHistory.RecordAlertAsync(alert);
    }

    private async Task RaiseSequenceViolationAsync(string interfaceId, string placer)
    {
        if (!_sequenceLatch.TryFire(interfaceId + "|" + placer))
        {
            return;
        }

        var alert = new LoftAlert
        {
            FilePath = interfaceId,
            Severity = "Warning",
            Summary = $"Out-of-order arrival on {interfaceId}: result for placer {placer} before its order",
            Timestamp = DateTime.UtcNow,
            ErrorCount = 0,
            WarningCount = 1,
            AlertKind = "sequence-violation",
            InterfaceId = interfaceId,
            Details =
            {
                "ORU carrying placer " + placer + " arrived with no prior ORM — the encounter arc is delivered out of causal order."
            }
        };

        await _alertRegistry.SendAlertToAllAsync(alert, CancellationToken.None);
        await _alertHistory.RecordAlertAsync(alert);
    }

    private static string? ExtractTrigger(string? content) => ExtractField(content, "MSH", 9);

    private static bool IsTrigger(string? msh9, string messageCode)
        => msh9 != null && msh9.StartsWith(messageCode + "^", StringComparison.OrdinalIgnoreCase);

    private static string? ExtractPlacer(string? content)
        => FirstComponent(ExtractField(content, "OBR", 2)) ?? FirstComponent(ExtractField(content, "ORC", 2));

    private static string? FirstComponent(string? field)
    {
        if (string.IsNullOrEmpty(field))
        {
            return null;
        }

        // "ABC123^LAB" yields "ABC123", and a whitespace-only first component yields null.
        var component = field!.Split('^')[0];
        return string.IsNullOrWhiteSpace(component) ? null : component.Trim();
    }

    private static string? ExtractField(string? content, string segmentName, int fieldNumber)
    {
        if (string.IsNullOrWhiteSpace(content) || fieldNumber < 1)
        {
            return null;
        }

        // Splitting on both CR and LF handles either line ending, and RemoveEmptyEntries drops the
        // empty pieces that CRLF leaves.
        var lines = content!.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // Only the first matching line is used, compared on its first three characters, so callers
        // must pass three-letter segment names.
        var seg = lines.FirstOrDefault(l =>
            l.Length >= 3 &&
            l[0] == segmentName[0] &&
            l[1] == segmentName[1] &&
            l[2] == segmentName[2]);
        if (seg == null)
        {
            return null;
        }

        var fields = seg.Split('|');
        // MSH is special: MSH-1 = '|' itself, so array index n - 1 = MSH-n.
        var index = segmentName.Equals("MSH", StringComparison.Ordinal)
            ? fieldNumber - 1
            : fieldNumber;

        // A field past the end of the segment, such as MSH-10 on a line with only nine separators,
        // returns null rather than throwing.
        if (index < 0 || index >= fields.Length)
        {
            return null;
        }

        var value = fields[index];
        // An empty field between two separators is reported as absent.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>Bounded per-interface sequence memory, insertion order for eviction.</summary>
    private sealed class InterfaceSequenceState
    {
        private readonly int _cap;
        private readonly object _gate = new();
        private readonly Dictionary<string, int> _controlIdCounts = new(StringComparer.Ordinal);
        private readonly Queue<string> _controlIdOrder = new();
        private readonly HashSet<string> _placers = new(StringComparer.Ordinal);
        private readonly Queue<string> _placerOrder = new();

        public InterfaceSequenceState(int cap)
        {
            _cap = cap;
        }

        /// <summary>Records a control ID. Returns its count and an evicted ID, if any.</summary>
        public (int Count, string? Evicted) RecordControlId(string controlId)
        {
            // One lock per interface guards both dictionaries and both queues.
            lock (_gate)
            {
                if (_controlIdCounts.TryGetValue(controlId, out var existing))
                {
                    _controlIdCounts[controlId] = existing + 1;
                    return (existing + 1, null);
                }

                _controlIdCounts[controlId] = 1;
                _controlIdOrder.Enqueue(controlId);

                string? evicted = null;
                // With cap 2, recording A, B, then C dequeues A and returns (1, "A").
                if (_controlIdOrder.Count > _cap)
                {
                    evicted = _controlIdOrder.Dequeue();
                    _controlIdCounts.Remove(evicted);
                }

                return (1, evicted);
            }
        }

        public void RecordPlacer(string placer)
        {
            lock (_gate)
            {
                // A placer that is already known is not re-enqueued, so eviction removes the
                // placer that was seen first.
                if (!_placers.Add(placer))
                {
                    return;
                }

                _placerOrder.Enqueue(placer);
                if (_placerOrder.Count > _cap)
                {
                    _placers.Remove(_placerOrder.Dequeue());
                }
            }
        }

        public bool HasSeenPlacer(string placer)
        {
            lock (_gate)
            {
                return _placers.Contains(placer);
            }
        }
    }
}
