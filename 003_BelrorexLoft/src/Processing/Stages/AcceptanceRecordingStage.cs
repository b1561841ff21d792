using Microsoft.Extensions.Logging;
using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Flow;

namespace Belrorex.Loft.Processing.Stages;

/// <summary>
/// PostMetrics stage that records acceptance observations for the running configuration. When the disclosure
/// parsed, each syntactically valid answer becomes one recorded observation. When it did not, a bounded
/// producer-to-counterparty expectation may be recorded, but no silence or deadline is inferred. Failure is
/// isolated — acceptance measurement never risks message processing.
/// </summary>
public sealed class AcceptanceRecordingStage : ILoftProcessingStage
{
    private readonly IAcceptanceMetricsStore _store;
    private readonly IMessageClassResolver _resolver;
    private readonly IReadOnlyList<IAcceptanceDetector> _detectors;
    private readonly AcceptanceRules _rules;
    private readonly ILogger<AcceptanceRecordingStage> _logger;
    /// <summary>
    /// This flag is not synchronized. Under concurrent drains the warning may log more than once,
    /// but it never suppresses recording.
    /// </summary>
    private bool _pendingBudgetWarningLogged;

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostMetrics;

    /// <summary>After flow recording (10), independent of context cataloging (30).</summary>
    public int Order => 20;

    public AcceptanceRecordingStage(
        IAcceptanceMetricsStore store,
        IMessageClassResolver resolver,
        IEnumerable<IAcceptanceDetector> detectors,
        ILogger<AcceptanceRecordingStage> logger,
        AcceptanceRules? rules = null)
    {
        _store = store;
        _resolver = resolver;
        _detectors = (detectors ?? Array.Empty<IAcceptanceDetector>()).ToList();
        _logger = logger;
        _rules = rules ?? new AcceptanceRules();
    }

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        try
        {
            // Detectors are matched to the message's standard case-insensitively. With none
            // matched, nothing is recorded.
            var active = _detectors
                .Where(d => string.Equals(d.Standard, context.Standard, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (active.Count == 0) return;
            // Oversized bodies are skipped before any detector parses them, so nothing is inferred
            // from truncated evidence.
            if (context.Content.Length > AcceptanceXmlReader.MaximumCharacters)
            {
                _logger.LogWarning(
                    "Acceptance input exceeded the character ceiling {Limit}; no receipt or dispatch was inferred. " +
                    "Evidence coverage is incomplete",
                    AcceptanceXmlReader.MaximumCharacters);
                return;
            }

            // The first detector that reads any answers from the body wins; only when none does are
            // dispatches read, again from the first detector that yields any.
            foreach (var detector in active)
            {
                var signals = detector.ReadAcceptances(context.Content);
                if (signals.Count == 0) continue;
                for (var index = 0; index < signals.Count; index++)
                {
                    // The index keeps the observation ids of several answers in one message
                    // distinct, as "messageGuid:0", "messageGuid:1" and so on.
                    await RecordAnswerAsync(context, signals[index], index, cancellationToken);
                }

                return;
            }

            foreach (var detector in active)
            {
                var dispatches = detector.ReadDispatches(context.Content);
                if (dispatches.Count == 0) continue;
                foreach (var dispatch in dispatches)
                {
                    // Cancellation is checked between dispatches and rethrown past the catch, so a
                    // cancelled run stops without logging a failure.
                    cancellationToken.ThrowIfCancellationRequested();
                    await RecordDispatchAsync(context, dispatch);
                }

                return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to record acceptance for interface {Interface}", context.Message.InterfaceId);
        }
    }

    private async Task RecordAnswerAsync(
        LoftProcessingContext context,
        AcceptanceSignal signal,
        int index,
        CancellationToken ct)
    {
        var key = new AcceptanceKey(
            context.Message.InterfaceId,
            _resolver.ResolveSource(signal.Responder ?? context.SendingApp),
            context.Standard,
            _resolver.Resolve(context.Standard, signal.AcknowledgedClassHint));

        // The correlation scope is part of the pending identity, so a scoped acknowledgment cannot cancel an
        // unscoped control ID.
        var result = await _store.RecordAnswerObservationAsync(
            key,
            ScopedIdentity(signal.AcknowledgedCorrelationId, signal.CorrelationScope),
            context.MessageId.ToString("N") + ":" + index.ToString(),
            context.Message.ReceivedAt.UtcDateTime,
            signal.Outcome,
            signal.ReasonCode,
            ct);
        if (result is AcceptanceRecordingResult.CapacityRejected)
        {
            // Rejections caused by capacity are logged every time, unlike the one-time dispatch
            // warning.
            _logger.LogWarning(
                "Acceptance observation was not admitted: {Result}. Evidence remains unresolved",
                result);
        }
    }

    private async Task RecordDispatchAsync(LoftProcessingContext context, DispatchExpectation dispatch)
    {
        var key = new AcceptanceKey(
            context.Message.InterfaceId,
            _resolver.ResolveSource(dispatch.Counterparty),
            context.Standard,
            _resolver.Resolve(context.Standard, dispatch.MessageClassHint ?? context.MessageType));

        var admitted = await _store.RecordDispatchAsync(
            key,
            ScopedIdentity(dispatch.CorrelationId, dispatch.CorrelationScope),
            context.Message.ReceivedAt.UtcDateTime,
            _rules.PendingBudget);
        if (!admitted && !_pendingBudgetWarningLogged)
        {
            _logger.LogWarning(
                "Acceptance dispatch was not admitted (pending budget {Budget}, series/receipt capacity, invalid " +
                "identity or recent identity reuse). Absence coverage is incomplete",
                _rules.PendingBudget);
            _pendingBudgetWarningLogged = true;
        }
    }

    /// <summary>
    /// Stable unambiguous composition of namespace and value. This preserves whitespace exactly and is equally safe
    /// on submission and acknowledgment.
    /// </summary>
    private static string? ScopedIdentity(string? correlationId, string? scope)
        => correlationId == null || scope == null
            ? correlationId
            : System.Text.Json.JsonSerializer.Serialize(new[] { scope, correlationId });
}
