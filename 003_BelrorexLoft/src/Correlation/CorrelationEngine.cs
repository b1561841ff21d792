/*
 * Builds a patient's message timeline from the repository and checks it against expected message
 * sequences. TracePatientAsync picks one lookup key, fetches messages through
 * ResolveMessagesAsync, turns them into time-ordered events and runs DetectGapsInEvents over every
 * built-in sequence. DetectGapsAsync reruns a patient trace and then limits the gap check to one
 * sequence name if one is given. Validation failures and repository failures come back as failed
 * Result values. The only state is the injected repository and logger.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Correlation;

/// <summary>
/// Core correlation logic: traces patient journeys, detects gaps,
/// measures latency, and identifies bottlenecks.
/// </summary>
public sealed class CorrelationEngine : ICorrelationEngine
{
    private readonly ICorrelationRepository _repository;
    private readonly ILogger<CorrelationEngine> _logger;

    public CorrelationEngine(ICorrelationRepository repository, ILogger<CorrelationEngine> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Trace a patient's journey through the system.
    /// </summary>
    public async Task<Result<PatientTrace>> TracePatientAsync(
        PatientTraceQuery query,
        CancellationToken ct = default)
    {
        // All three keys are checked for whitespace, so a query holding only blanks fails here.
        // This guard is what lets ResolveMessagesAsync fall through to ControlId without checking
        // it.
        if (string.IsNullOrWhiteSpace(query.PatientId) &&
            string.IsNullOrWhiteSpace(query.AccountNumber) &&
            string.IsNullOrWhiteSpace(query.ControlId))
        {
            return Result<PatientTrace>.Failure("At least one of PatientId, AccountNumber, or ControlId is required");
        }

        var messagesResult = await ResolveMessagesAsync(query, ct);
        if (messagesResult.IsFailure)
            return Result<PatientTrace>.Failure(messagesResult.Error);

        var messages = messagesResult.Value;

        // ReceivedAt is read as UTC (zero offset), and events are sorted ascending so that the
        // span and the gap walk can rely on list order. A missing MessageType becomes "UNKNOWN",
        // which only matches a sequence step that uses that same name.
        var events = messages
            .Select(m => new TraceEvent
            {
                MessageId = m.MessageId,
                InterfaceId = m.InterfaceId,
                InterfaceName = m.InterfaceName,
                MessageType = m.MessageType ?? "UNKNOWN",
                Timestamp = new DateTimeOffset(m.ReceivedAt, TimeSpan.Zero),
                ValidationStatus = m.ValidationStatus,
                ControlId = m.ControlId
            })
            .OrderBy(e => e.Timestamp)
            .ToList();

        // The span runs from the earliest to the latest event. For example, events at 10:00 and
        // 10:45 give 45 minutes; zero or one event gives zero.
        var totalSpan = events.Count >= 2
            ? events[^1].Timestamp - events[0].Timestamp
            : TimeSpan.Zero;

        // The fallback order is the query's PatientId, then the first message that carries a
        // PatientId, then the account number, then the control id. For example, a query by account
        // number whose messages carry PatientId P1 resolves to P1.
        var resolvedPatientId = query.PatientId
            ?? messages.FirstOrDefault(m => m.PatientId is not null)?.PatientId
            ?? query.AccountNumber
            ?? query.ControlId
            ?? "UNKNOWN";

        // Gap detection against built-in sequences
        var gaps = DetectGapsInEvents(events, BuiltInSequences.All, sequenceNameFilter: null);

        return Result<PatientTrace>.Success(new PatientTrace
        {
            PatientId = resolvedPatientId,
            Events = events,
            TotalSpan = totalSpan,
            Gaps = gaps
        });
    }

    /// <summary>
    /// Detect gaps in message sequences for a patient.
    /// </summary>
    public async Task<Result<IReadOnlyList<SequenceGap>>> DetectGapsAsync(
        GapDetectionQuery query,
        CancellationToken ct = default)
    {
        // Gap detection looks messages up by PatientId only; account and control-id lookups are
        // reachable only through TracePatientAsync.
        if (string.IsNullOrWhiteSpace(query.PatientId))
            return Result<IReadOnlyList<SequenceGap>>.Failure("PatientId is required for gap detection");

        // The fetch is capped at 500 messages, and Since is passed through, so messages before it
        // never take part in the gap check.
        var traceQuery = new PatientTraceQuery
        {
            PatientId = query.PatientId,
            Since = query.Since,
            Limit = 500
        };

        var traceResult = await TracePatientAsync(traceQuery, ct);
        if (traceResult.IsFailure)
            return Result<IReadOnlyList<SequenceGap>>.Failure(traceResult.Error);

        // The trace already holds gaps for all sequences. They are computed again here so that the
        // optional SequenceName filter can be applied.
        var gaps = DetectGapsInEvents(traceResult.Value.Events, BuiltInSequences.All, query.SequenceName);
        return Result<IReadOnlyList<SequenceGap>>.Success(gaps);
    }

    /// <summary>
    /// Measure latency between two interface points.
    /// </summary>
    public Task<Result<IReadOnlyList<LatencyMeasurement>>> MeasureLatencyAsync(
        LatencyQuery query,
        CancellationToken ct = default)
    {
        try
        {
            _logger.LogDebug("Measuring latency between {From} and {To}",
                query.FromInterfaceId, query.ToInterfaceId);

            return Task.FromResult(
                Result<IReadOnlyList<LatencyMeasurement>>.Success(
                    (IReadOnlyList<LatencyMeasurement>)Array.Empty<LatencyMeasurement>()));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to measure latency between {From} and {To}",
                query.FromInterfaceId, query.ToInterfaceId);

            return Task.FromResult(
                Result<IReadOnlyList<LatencyMeasurement>>.Failure($"Latency measurement failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// Get configured expected message sequences.
    /// </summary>
    public IReadOnlyList<ExpectedSequence> GetExpectedSequences()
    {
        return BuiltInSequences.All;
    }

    // ---- Private helpers ----

    private async Task<Result<IReadOnlyList<CorrelatedMessage>>> ResolveMessagesAsync(
        PatientTraceQuery query,
        CancellationToken ct)
    {
        // Key precedence is PatientId, then AccountNumber, then ControlId. Only the first
        // non-blank key is used, even when several are given.
        if (!string.IsNullOrWhiteSpace(query.PatientId))
        {
            _logger.LogDebug("Tracing patient by PatientId: {PatientId}", query.PatientId);
            return await _repository.FindByPatientIdAsync(query.PatientId, query.Since, query.Limit, ct);
        }

        if (!string.IsNullOrWhiteSpace(query.AccountNumber))
        {
            _logger.LogDebug("Tracing patient by AccountNumber: {AccountNumber}", query.AccountNumber);
            return await _repository.FindByAccountNumberAsync(query.AccountNumber, query.Since, query.Limit, ct);
        }

        _logger.LogDebug("Tracing patient by ControlId: {ControlId}", query.ControlId);
        // ControlId is non-blank here because TracePatientAsync rejects any query in which all
        // three keys are blank.
        return await _repository.FindByControlIdAsync(query.ControlId!, query.Since, query.Limit, ct);
    }

    /// <summary>
    /// Core gap-detection algorithm. Walks an ordered event list against expected sequences
    /// and reports steps that are missing or arrived outside the allowed latency window.
    /// </summary>
    private static IReadOnlyList<SequenceGap> DetectGapsInEvents(
        IReadOnlyList<TraceEvent> events,
        IReadOnlyList<ExpectedSequence> sequences,
        string? sequenceNameFilter)
    {
        var gaps = new List<SequenceGap>();

        // A null filter means all sequences. The name match ignores case, and an unknown name
        // leaves no candidates, so the result is an empty list.
        var candidates = sequenceNameFilter is null
            ? sequences
            : sequences.Where(s => s.Name.Equals(sequenceNameFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        foreach (var sequence in candidates)
        {
            // A sequence needs an opening step and at least one following step to have anything to
            // check.
            if (sequence.Steps.Count < 2)
                continue;

            // Find the first event that matches the opening step of this sequence
            var firstStep = sequence.Steps[0];
            // Events are in time order, so this picks the earliest opening message. A null
            // ExpectedInterface accepts any interface.
            var firstEvent = events.FirstOrDefault(e =>
                e.MessageType.Equals(firstStep.MessageType, StringComparison.OrdinalIgnoreCase) &&
                (firstStep.ExpectedInterface is null || e.InterfaceId == firstStep.ExpectedInterface));

            if (firstEvent is null)
                continue; // Sequence doesn't apply to this patient's journey

            TraceEvent? previousEvent = firstEvent;
            SequenceStep previousStep = firstStep;

            for (var stepIndex = 1; stepIndex < sequence.Steps.Count; stepIndex++)
            {
                var expectedStep = sequence.Steps[stepIndex];

                // The match must be strictly later than the last matched event, so an event with
                // an identical timestamp is never taken as the next step.
                var matchingEvent = events.FirstOrDefault(e =>
                    e.Timestamp > previousEvent.Timestamp &&
                    e.MessageType.Equals(expectedStep.MessageType, StringComparison.OrdinalIgnoreCase) &&
                    (expectedStep.ExpectedInterface is null || e.InterfaceId == expectedStep.ExpectedInterface));

                if (matchingEvent is null)
                {
                    // Expected step never arrived
                    gaps.Add(new SequenceGap
                    {
                        SequenceName = sequence.Name,
                        ExpectedStep = expectedStep.MessageType,
                        ExpectedInterface = expectedStep.ExpectedInterface,
                        AfterStep = previousStep.MessageType,
                        AfterTimestamp = previousEvent.Timestamp,
                        MaxLatency = expectedStep.MaxLatency,
                        Elapsed = null
                    });

                    // On a missing step only previousStep advances, and previousEvent stays on the
                    // last event that was found. Later steps are therefore still searched after
                    // that event, and their gaps report the missing step's type as AfterStep.
                    previousStep = expectedStep;
                    continue;
                }

                var elapsed = matchingEvent.Timestamp - previousEvent.Timestamp;

                // A MaxLatency of zero or less turns the latency check off. For example, with
                // MaxLatency of 5 minutes and the next step arriving 7 minutes after the previous
                // match, a gap is recorded with Elapsed of 7 minutes. The step still counts as
                // found, and the walk continues from it.
                if (expectedStep.MaxLatency > TimeSpan.Zero && elapsed > expectedStep.MaxLatency)
                {
                    gaps.Add(new SequenceGap
                    {
                        SequenceName = sequence.Name,
                        ExpectedStep = expectedStep.MessageType,
                        ExpectedInterface = expectedStep.ExpectedInterface,
                        AfterStep = previousStep.MessageType,
                        AfterTimestamp = previousEvent.Timestamp,
                        MaxLatency = expectedStep.MaxLatency,
                        Elapsed = elapsed
                    });
                }

                previousEvent = matchingEvent;
                previousStep = expectedStep;
            }
        }

        return gaps;
    }
}
