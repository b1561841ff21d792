/*
 * Holds the active alert rules and, on each EvaluateAsync pass, asks every rule whether it should
 * fire, moves it between Normal and Firing, and sends fire, resolution and escalation alerts
 * through the provider registry. ReloadRules builds rules through the plugin for each definition's
 * type and keeps the state of same-named rules. The rule list is shared under one lock, and
 * evaluation works on a copy. Firing starts an escalation chain, resolving cancels it, and each
 * pass ends with steps that came due.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Alerts.Rules;

public class AlertRuleEngine : IAlertRuleEngine
{
    private readonly IRuleEvaluationContext _context;
    private readonly ISilenceWindowEvaluator _silenceEvaluator;
    private readonly IAlertProviderRegistry _alertRegistry;
    private readonly EscalationChainExecutor _escalationExecutor;
    /// <summary>
    /// Keyed by TypeName without regard to case, so a definition type of "Threshold" finds the
    /// "threshold" plugin; two plugins whose names differ only in case make ToDictionary throw in
    /// the constructor.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IAlertRulePlugin> _pluginsByType;
    private readonly IAlertHistorySink _historySink;
    private readonly ILogger<AlertRuleEngine> _logger;
    private readonly List<AlertRule> _rules = [];
    private readonly object _lock = new();

    public AlertRuleEngine(
        IRuleEvaluationContext context,
        ISilenceWindowEvaluator silenceEvaluator,
        IAlertProviderRegistry alertRegistry,
        EscalationChainExecutor escalationExecutor,
        IEnumerable<IAlertRulePlugin> rulePlugins,
        ILogger<AlertRuleEngine> logger,
        IAlertHistorySink? historySink = null)
    {
        _context = context;
        _silenceEvaluator = silenceEvaluator;
        _alertRegistry = alertRegistry;
        _escalationExecutor = escalationExecutor;
        _historySink = historySink ?? NullAlertHistorySink.Instance;
        _logger = logger;
        _pluginsByType = rulePlugins.ToDictionary(p => p.TypeName, StringComparer.OrdinalIgnoreCase);
    }

    public async Task EvaluateAsync(CancellationToken ct)
    {
        IReadOnlyList<AlertRule> rules;
        lock (_lock)
        {
            // The list is copied under the lock, which is released before any await, so a
            // concurrent ReloadRules can swap rules without disturbing this pass.
            rules = _rules.ToList();
        }

        foreach (var rule in rules)
        {
            try
            {
                var shouldFire = await rule.EvaluateAsync(_context, ct);

                // A Normal rule that should fire goes to FireAlertAsync, and a Firing rule that no
                // longer should goes to ResolveAlertAsync; any other state or unchanged answer
                // does nothing.
                switch (rule.State)
                {
                    case AlertRuleState.Normal:
                        if (shouldFire)
                            await FireAlertAsync(rule, ct);
                        break;

                    case AlertRuleState.Firing:
                        if (!shouldFire)
                            await ResolveAlertAsync(rule, ct);
                        break;
                }
            }
            catch (Exception ex)
            {
                // One failing rule is logged and the loop moves on, so it cannot stop other rules
                // or the escalation check.
                _logger.LogError(ex, "Error evaluating rule {RuleName}", rule.Name);
            }
        }

        // Process escalation chains
        var pendingEscalations = _escalationExecutor.CheckPendingEscalations();
        foreach (var (ruleName, _) in pendingEscalations)
        {
            // Looked up by exact name in this pass's snapshot; a rule gone after a reload, or not
            // Firing, gets no escalation alert.
            var rule = rules.FirstOrDefault(r => r.Name == ruleName);
            if (rule is not null && rule.State == AlertRuleState.Firing)
            {
                // The channels returned for the step are not used; a new non-resolution alert goes
                // to every provider.
                var escalatedAlert = rule.CreateAlert(false);
                escalatedAlert.Details.Add($"Escalation step fired for rule: {ruleName}");
                await _alertRegistry.SendAlertToAllAsync(escalatedAlert, ct);
            }
        }
    }

    public IReadOnlyList<AlertRule> GetRules()
    {
        lock (_lock)
        {
            return _rules.ToList().AsReadOnly();
        }
    }

    public void ReloadRules(AlertRulesConfiguration config)
    {
        var newRules = BuildRules(config);
        lock (_lock)
        {
            // Preserve state of existing rules that still exist
            var existingStates = _rules.DistinctBy(r => r.Name).ToDictionary(
                r => r.Name,
                r => (r.State, r.FiredAt, r.ResolvedAt));

            _rules.Clear();
            foreach (var rule in newRules)
            {
                // A rebuilt rule with a known name takes over State, FiredAt and ResolvedAt, so a
                // rule Firing before the reload does not fire again; among duplicate old names the
                // first one's state wins.
                if (existingStates.TryGetValue(rule.Name, out var prev))
                {
                    rule.State = prev.State;
                    rule.FiredAt = prev.FiredAt;
                    rule.ResolvedAt = prev.ResolvedAt;
                }
                _rules.Add(rule);
            }
        }

        _silenceEvaluator.LoadWindows(config.SilenceWindows);
    }

    private async Task FireAlertAsync(AlertRule rule, CancellationToken ct)
    {
        // A silenced rule stays Normal, so it is tried again on every pass and fires once the
        // window closes if the condition still holds.
        if (_silenceEvaluator.IsSilenced(rule.InterfaceId, rule.Severity))
        {
            _logger.LogDebug("Alert {Rule} silenced by active silence window", rule.Name);
            return;
        }

        // State is set before sending; if SendAlertToAllAsync throws, EvaluateAsync logs it, the
        // rule stays Firing and the history write is skipped.
        rule.State = AlertRuleState.Firing;
        rule.FiredAt = DateTimeOffset.UtcNow;

        var alert = rule.CreateAlert(isResolution: false);

        // Start escalation chain if configured
        if (!string.IsNullOrEmpty(rule.EscalationChain))
            _escalationExecutor.StartEscalation(rule.Name, rule.EscalationChain);

        await _alertRegistry.SendAlertToAllAsync(alert, ct);

        // Persist the firing fact into alert history.
        // Best-effort: a failure here is logged and never propagated.
        try
        {
            await _historySink.RecordAlertAsync(alert);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist fired alert {RuleName} to history", rule.Name);
        }

        _logger.LogInformation("Alert fired: {RuleName} ({Severity})", rule.Name, rule.Severity);
    }

    private async Task ResolveAlertAsync(AlertRule rule, CancellationToken ct)
    {
        // Resolved lasts only while the resolution alert is sent; the rule ends in Normal so it
        // can fire again later.
        rule.State = AlertRuleState.Resolved;
        rule.ResolvedAt = DateTimeOffset.UtcNow;

        var alert = rule.CreateAlert(isResolution: true);

        // Cancel any pending escalation
        if (_escalationExecutor.HasActiveEscalation(rule.Name))
            _escalationExecutor.CancelEscalation(rule.Name);

        await _alertRegistry.SendAlertToAllAsync(alert, ct);
        _logger.LogInformation("Alert resolved: {RuleName}", rule.Name);

        rule.State = AlertRuleState.Normal;
    }

    /// <summary>
    /// Builds concrete rules from a definition by dispatching to the registered
    /// <see cref="IAlertRulePlugin"/> for each rule type. Unknown types are
    /// logged and skipped (not fatal); plugins that decline to build (e.g.
    /// malformed field) are logged and skipped — one bad rule
    /// must not break the whole configuration load.
    /// </summary>
    internal List<AlertRule> BuildRules(AlertRulesConfiguration config)
    {
        var rules = new List<AlertRule>();
        foreach (var d in config.Rules)
        {
            // Each definition yields one rule or is logged and skipped (no plugin, null result,
            // exception), so the list may be shorter than config.Rules.
            if (!_pluginsByType.TryGetValue(d.Type, out var plugin))
            {
                _logger.LogWarning(
                    "No IAlertRulePlugin registered for rule type '{Type}' (rule '{Name}') — skipping",
                    d.Type, d.Name);
                continue;
            }

            try
            {
                var rule = plugin.Build(d);
                if (rule is null)
                {
                    _logger.LogWarning(
                        "Plugin {Plugin} declined to build rule '{Name}' (type '{Type}') — likely malformed definition",
                        plugin.GetType().Name, d.Name, d.Type);
                    continue;
                }

                rules.Add(rule);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Plugin {Plugin} threw while building rule '{Name}' (type '{Type}')",
                    plugin.GetType().Name, d.Name, d.Type);
            }
        }
        return rules;
    }

    /// <summary>
    /// Accepts a number ending in m, h or s, such as "15m" for 15 minutes; anything else, like
    /// "1d", gives TimeSpan.Zero.
    /// </summary>
    internal static TimeSpan ParseDuration(string duration)
        => EscalationChainExecutor.ParseDuration(duration);
}
