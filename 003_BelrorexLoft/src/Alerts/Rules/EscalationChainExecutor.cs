using Microsoft.Extensions.Logging;
using Belrorex.Loft.Configuration;
using System.Collections.Concurrent;

namespace Belrorex.Loft.Alerts.Rules;

/// <summary>
/// Tracks firing alerts and triggers escalation to next tier after timeout.
/// When escalation chain fires, the next step's channels are notified.
/// </summary>
public class EscalationChainExecutor
{
    private readonly IReadOnlyDictionary<string, EscalationChainDefinition> _chains;
    private readonly ILogger<EscalationChainExecutor> _logger;
    private readonly ConcurrentDictionary<string, EscalationTracker> _activeEscalations = new();

    public EscalationChainExecutor(
        IReadOnlyList<EscalationChainDefinition> chains,
        ILogger<EscalationChainExecutor> logger)
    {
        // Chain names are compared with case here, unlike rule types; duplicate chain names throw.
        _chains = chains.ToDictionary(c => c.Name);
        _logger = logger;
    }

    /// <summary>
    /// Called when an alert fires. Starts the escalation chain if configured.
    /// </summary>
    public IReadOnlyList<string> StartEscalation(string ruleName, string chainName)
    {
        if (!_chains.TryGetValue(chainName, out var chain))
            return Array.Empty<string>();

        if (chain.Steps.Count == 0)
            return Array.Empty<string>();

        var tracker = new EscalationTracker
        {
            RuleName = ruleName,
            ChainName = chainName,
            StartedAt = DateTimeOffset.UtcNow,
            CurrentStep = 0
        };

        _activeEscalations[ruleName] = tracker;

        // Step 0 has no wait; its channels are returned here and are not counted again in later
        // checks.
        return chain.Steps[0].Channels;
    }

    /// <summary>
    /// Called periodically to check for escalation timeouts.
    /// Returns channels to notify for escalation, or empty if none.
    /// </summary>
    public IReadOnlyList<(string RuleName, IReadOnlyList<string> Channels)> CheckPendingEscalations()
    {
        var results = new List<(string, IReadOnlyList<string>)>();
        var now = DateTimeOffset.UtcNow;

        // Trackers on the last step stay in the map until CancelEscalation, and are skipped on
        // each check.
        foreach (var (ruleName, tracker) in _activeEscalations)
        {
            if (!_chains.TryGetValue(tracker.ChainName, out var chain))
                continue;

            var nextStepIndex = tracker.CurrentStep + 1;
            if (nextStepIndex >= chain.Steps.Count)
                continue; // Already at last step

            var nextStep = chain.Steps[nextStepIndex];
            // waitDuration is computed but the test below uses the running total.
            var waitDuration = ParseDuration(nextStep.Wait);
            var elapsed = now - tracker.StartedAt;
            var totalRequired = TimeSpan.Zero;

            // Sum wait durations of all steps after the first, up to and including the next one
            for (int i = 1; i <= nextStepIndex; i++)
                totalRequired += ParseDuration(chain.Steps[i].Wait);

            // At most one step advances per call, so overdue steps are caught up one per
            // evaluation pass.
            if (elapsed >= totalRequired)
            {
                tracker.CurrentStep = nextStepIndex;
                results.Add((ruleName, nextStep.Channels));
                _logger.LogInformation("Escalation step {Step} fired for rule {Rule}",
                    nextStepIndex, ruleName);
            }
        }

        return results;
    }

    /// <summary>
    /// Called when an alert resolves. Stops the chain and returns all
    /// channels that were already notified during the escalation.
    /// </summary>
    public IReadOnlyList<string> CancelEscalation(string ruleName)
    {
        if (!_activeEscalations.TryRemove(ruleName, out var tracker))
            return Array.Empty<string>();

        if (!_chains.TryGetValue(tracker.ChainName, out var chain))
            return Array.Empty<string>();

        // Collect all channels that were notified during escalation
        var notifiedChannels = new HashSet<string>();
        // The bound on Steps.Count guards against a chain that was shortened after the tracker
        // advanced.
        for (int i = 0; i <= tracker.CurrentStep && i < chain.Steps.Count; i++)
            foreach (var ch in chain.Steps[i].Channels)
                notifiedChannels.Add(ch);

        return notifiedChannels.ToList();
    }

    public bool HasActiveEscalation(string ruleName) => _activeEscalations.ContainsKey(ruleName);

    public static TimeSpan ParseDuration(string duration)
    {
        // Only a whole number with an m, h or s suffix is read; "1d", "90" or "1.5h" all give
        // zero.
        if (string.IsNullOrEmpty(duration)) return TimeSpan.Zero;

        var d = duration.Trim().ToLowerInvariant();
        if (d.EndsWith("m") && int.TryParse(d[..^1], out var mins))
            return TimeSpan.FromMinutes(mins);
        if (d.EndsWith("h") && int.TryParse(d[..^1], out var hours))
            return TimeSpan.FromHours(hours);
        if (d.EndsWith("s") && int.TryParse(d[..^1], out var secs))
            return TimeSpan.FromSeconds(secs);

        return TimeSpan.Zero;
    }

    private class EscalationTracker
    {
        public required string RuleName { get; init; }
        public required string ChainName { get; init; }
        public required DateTimeOffset StartedAt { get; init; }
        public int CurrentStep { get; set; }
    }
}
