using Microsoft.Extensions.Logging;
using Belrorex.Loft.Flow;

namespace Belrorex.Loft.Processing.Stages;

/// <summary>
/// PostMetrics stage that records every ingested message in the flow utilization store: one increment on the
/// running configuration's hourly volume series. Message classes are resolved to the bounded canonical
/// vocabulary and distinct series are capped per store — flow tracking never risks message processing.
/// </summary>
public sealed class FlowRecordingStage : ILoftProcessingStage
{
    private readonly IFlowMetricsStore _store;
    private readonly IMessageClassResolver _resolver;
    private readonly FlowAbsenceRules _rules;
    private readonly ILogger<FlowRecordingStage> _logger;
    private bool _budgetWarningLogged;

    // The seeded → contains → cap-check → add sequence and the budget seed are a check-then-act; this lock
    // serializes it so a concurrent drain cannot double-seed or admit two distinct message classes past the cap.
    private readonly HashSet<string> _knownSeries = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _seriesLock = new(1, 1);
    private bool _seeded;

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostMetrics;

    /// <summary>Before dashboard updating (100): live websocket metrics see flow in the same run.</summary>
    public int Order => 10;

    public FlowRecordingStage(
        IFlowMetricsStore store,
        IMessageClassResolver resolver,
        ILogger<FlowRecordingStage> logger,
        FlowAbsenceRules? rules = null)
    {
        _store = store;
        _resolver = resolver;
        _logger = logger;
        _rules = rules ?? new FlowAbsenceRules();
    }

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        try
        {
            // Resolved per message from its own standard and type, so messages of different standards on one
            // interface each get their own class.
            var key = await ResolveKeyAsync(context, cancellationToken);
            // Valid messages record zero errors. Invalid ones record their validation error count.
            var errorCount = context.Validation.IsValid ? 0 : context.Validation.ErrorCount;
            await _store.RecordFlowAsync(key, context.Message.ReceivedAt.UtcDateTime, errorCount);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to record flow volume for interface {Interface}", context.Message.InterfaceId);
        }
    }

    /// <summary>
    /// Folds the message class into the bounded vocabulary, capping distinct series per store: the budget
    /// counts series, not messages — overflow folds into one "other" series so a minting origin (a freeform
    /// HL7 event code) cannot grow the store without bound. Seeded once from the store, then served from a
    /// set.
    /// </summary>
    private async Task<FlowKey> ResolveKeyAsync(LoftProcessingContext context, CancellationToken ct)
    {
        var key = new FlowKey(
            context.Message.InterfaceId,
            _resolver.ResolveSource(context.SendingApp),
            context.Standard,
            _resolver.Resolve(context.Standard, context.MessageType));

        // The seed-and-check sequence below runs under a single async lock, so concurrent messages
        // never double-seed the set or admit past the budget.
        await _seriesLock.WaitAsync(ct);
        try
        {
            if (!_seeded)
            {
                // The set is seeded from the store once, so series recorded before a restart count
                // toward the budget.
                foreach (var series in await _store.GetFlowSeriesAsync())
                {
                    _knownSeries.Add(series.Key.ToString());
                }

                _seeded = true;
            }

            var keyString = key.ToString();
            // Known series always pass, even once the budget is full. Only new classes overflow.
            if (_knownSeries.Contains(keyString)) return key;

            if (_knownSeries.Count >= _rules.SeriesBudget)
            {
                if (!_budgetWarningLogged)
                {
                    _logger.LogWarning(
                        "Flow series budget of {Budget} reached; further message classes record as '{Overflow}'",
                        _rules.SeriesBudget, "other");
                    _budgetWarningLogged = true;
                }

                var overflow = key with { MessageClass = "other" };
                // Adding "other" to the set means the overflow series itself counts toward the
                // budget once.
                _knownSeries.Add(overflow.ToString());
                return overflow;
            }

            _knownSeries.Add(keyString);
            return key;
        }
        finally
        {
            _seriesLock.Release();
        }
    }
}
