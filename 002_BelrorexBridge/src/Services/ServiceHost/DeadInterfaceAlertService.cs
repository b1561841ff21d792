using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Bridge.Services.ServiceHost
{
    /// <summary>
    /// Dead-interface watchdog. It periodically sweeps every registered message
    /// source. It raises a critical alert through the existing alert providers
    /// when an interface:
    /// (a) fails <see cref="DeadThreshold"/> or more consecutive health checks,
    /// (b) receives no traffic for longer than its silence threshold, outside
    ///     quiet hours, or
    /// (c) never receives a message within its first-message window after
    ///     service start.
    ///
    /// Alerts are edge-triggered: there is one alert per dead or silent episode.
    /// When an interface recovers, its state resets, so the next episode alerts
    /// again. Each fired alert is also recorded in alert history.
    /// </summary>
    public sealed class DeadInterfaceAlertService : BackgroundService
    {
        /// <summary>
        /// A source counts as dead only when its last check failed and the failure counter is at
        /// least this value. With 4 failures, no alert is raised.
        /// </summary>
        private const int DeadThreshold = 5;

        private readonly IMessageSourceRegistry _registry;
        private readonly IAlertProviderRegistry _alerts;
        private readonly IAlertHistorySink _history;
        private readonly ILogger<DeadInterfaceAlertService> _logger;
        private readonly TimeSpan _interval;
        private readonly Func<DateTimeOffset> _now;

        /// <summary>
        /// This holds the keys of episodes that have already alerted. Keys are built from the
        /// source's position in the status list, not its identity, so a guard stays with a source
        /// only while the registry keeps the same order.
        /// </summary>
        private readonly HashSet<string> _alerted = new();
        /// <summary>
        /// The first-message window is measured from this instant, when the service was
        /// constructed, not from when each source started.
        /// </summary>
        private readonly DateTimeOffset _serviceStart;
        private readonly IReadOnlyDictionary<string, SourceDefinition> _defsByInterfaceId;
        private readonly IReadOnlyDictionary<string, SourceDefinition> _defsByName;

        public DeadInterfaceAlertService(
            IMessageSourceRegistry registry,
            IAlertProviderRegistry alerts,
            IAlertHistorySink history,
            ServiceHostConfig config,
            ILogger<DeadInterfaceAlertService> logger)
            : this(registry, alerts, history, config, logger, TimeSpan.FromSeconds(30), () => DateTimeOffset.UtcNow)
        {
        }

        // Delegates to the full ctor with a no-op history and an empty config.
        internal DeadInterfaceAlertService(
            IMessageSourceRegistry registry,
            IAlertProviderRegistry alerts,
            ILogger<DeadInterfaceAlertService> logger,
            TimeSpan interval)
            : this(registry, alerts, NullAlertHistorySink.Instance, new ServiceHostConfig(), logger, interval, () => DateTimeOffset.UtcNow)
        {
        }

        internal DeadInterfaceAlertService(
            IMessageSourceRegistry registry,
            IAlertProviderRegistry alerts,
            IAlertHistorySink history,
            ServiceHostConfig config,
            ILogger<DeadInterfaceAlertService> logger,
            TimeSpan interval,
            Func<DateTimeOffset> now)
        {
            _registry = registry;
            _alerts = alerts;
            _history = history;
            _logger = logger;
            _interval = interval;
            _now = now;
            _serviceStart = now();

            // Lookups ignore case. If two definitions share an id or a name, the later one in
            // config overwrites the earlier one.
            var byId = new Dictionary<string, SourceDefinition>(StringComparer.OrdinalIgnoreCase);
            var byName = new Dictionary<string, SourceDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in config.Sources.Sources)
            {
                // A definition with a blank id can still be matched by name.
                if (!string.IsNullOrWhiteSpace(def.InterfaceId))
                {
                    byId[def.InterfaceId] = def;
                }

                if (!string.IsNullOrWhiteSpace(def.Name))
                {
                    byName[def.Name] = def;
                }
            }

            _defsByInterfaceId = byId;
            _defsByName = byName;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes before the sweep, so the first evaluation runs one interval
                    // after start (30 s by default). Stopping during the delay exits without a
                    // final sweep.
                    await Task.Delay(_interval, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                await EvaluateOnceAsync(stoppingToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs one evaluation pass over every registered source. It is internal
        /// so tests can drive it directly without waiting on the interval.
        /// </summary>
        internal async Task EvaluateOnceAsync(CancellationToken cancellationToken)
        {
            IReadOnlyList<MessageSourceStatus> statuses;
            try
            {
                // If the statuses cannot be read, the whole pass is skipped. Guard state is left
                // untouched, so open episodes neither fire nor reset.
                statuses = _registry.GetSourceStatuses();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Dead-interface sweep could not read source statuses");
                return;
            }

            // One timestamp is used for the whole pass, so every source is judged against the same
            // instant.
            var now = _now();
            for (int i = 0; i < statuses.Count; i++)
            {
                // The transport check and the traffic checks use different keys, so one source can
                // raise both alerts in the same pass.
                await EvaluateTransportDeathAsync(statuses[i], i, cancellationToken).ConfigureAwait(false);
                await EvaluateTrafficDeathAsync(statuses[i], i, now, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task EvaluateTransportDeathAsync(MessageSourceStatus status, int index, CancellationToken cancellationToken)
        {
            string key = $"transport#{index}";

            // Silent means the source's own last health check failed and the
            // consecutive-failure counter has reached the dead threshold.
            bool silent = status.IsHealthy == false
                          && status.ConsecutiveFailures >= DeadThreshold;

            if (!silent)
            {
                // Healthy, or a still-unverified source: a dead interface
                // that comes back is healthy again, so the next death is
                // a fresh, separately-alertable incident.
                _alerted.Remove(key);
                return;
            }

            // Edge: fire once, then stay quiet until it recovers.
            if (!_alerted.Add(key))
            {
                return;
            }

            _logger.LogError(
                "Interface {Source} is silent after {Failures} consecutive health-check failures — raising alert",
                status.SourceType, status.ConsecutiveFailures);

            var alert = BuildTransportDeathAlert(status);
            await TryFireAsync(alert, key, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Handles check (b), silence with no traffic past the threshold, and
        /// check (c), no first message within the window. It does nothing when
        /// no <see cref="SourceDefinition"/> matches this status.
        /// </summary>
        private async Task EvaluateTrafficDeathAsync(
            MessageSourceStatus status,
            int index,
            DateTimeOffset now,
            CancellationToken cancellationToken)
        {
            SourceDefinition? def = ResolveDefinition(status);
            if (def is null)
            {
                return;
            }

            string silenceKey = $"silence#{index}";
            string neverKey = $"nevr#{index}";
            // The label prefers the configured name, then the status name, id and source type.
            string label = def.Name ?? status.Name ?? status.InterfaceId ?? status.SourceType;

            // No threshold means the silence check is skipped. Sources that
            // have never received a message are handled by the never-alive check.
            if (def.GetSilenceThreshold() is TimeSpan threshold
                && status.LastMessageAt is DateTimeOffset lastMessage)
            {
                // The comparison is strict: with a 15-minute threshold, exactly 15 minutes of
                // quiet does not alert. During quiet hours the else branch clears the guard, so
                // silence that continues past quiet hours alerts again.
                if (now - lastMessage > threshold
                    && !def.IsInQuietHours(now))
                {
                    // Edge: fire once per silence episode, clear the guard
                    // on recovery so the next silence episode alerts again.
                    if (_alerted.Add(silenceKey))
                    {
                        // Minutes are truncated, so 47.9 minutes is reported as 47m.
                        int minutes = (int)(now - lastMessage).TotalMinutes;
                        await TryFireAsync(BuildTrafficSilenceAlert(status, label, minutes), silenceKey, cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    _alerted.Remove(silenceKey);
                }
            }

            if (def.GetFirstMessageWindow() is TimeSpan firstMessageWindow)
            {
                if (status.LastMessageAt is null)
                {
                    // Never arrived within its window: alert only for sources
                    // that have a first-message window and have never
                    // received a message.
                    if ((now - _serviceStart) > firstMessageWindow
                        && _alerted.Add(neverKey))
                    {
                        await TryFireAsync(BuildNeverAliveAlert(status, label, firstMessageWindow), neverKey, cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Once any message has arrived, the never-alive guard is cleared. It can only
                    // fire again if LastMessageAt becomes null again.
                    _alerted.Remove(neverKey);
                }
            }
        }

        private SourceDefinition? ResolveDefinition(MessageSourceStatus status)
        {
            // A match by interface id wins. The name is tried only when the id is missing or not
            // configured.
            if (status.InterfaceId is { } id && _defsByInterfaceId.TryGetValue(id, out var byId))
            {
                return byId;
            }

            if (status.Name is { } name && _defsByName.TryGetValue(name, out var byName))
            {
                return byName;
            }

            return null;
        }

        private async Task TryFireAsync(LoftAlert alert, string key, CancellationToken cancellationToken)
        {
            try
            {
                await FireAsync(alert, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Clear the guard so the alert is attempted again on the next pass.
                _alerted.Remove(key);
                _logger.LogWarning(ex, "Dead-interface alert could not be sent");
            }
        }

        private async Task FireAsync(LoftAlert alert, CancellationToken cancellationToken)
        {
            // The send happens before the history write. If the send throws, history is skipped
            // and the exception reaches the caller. A history failure is only logged.
            await _alerts.SendAlertToAllAsync(alert, cancellationToken).ConfigureAwait(false);
            try
            {
                await _history.RecordAlertAsync(alert).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Dead-interface alert fired but could not be persisted to history");
            }
        }

        private static LoftAlert BuildTransportDeathAlert(MessageSourceStatus status)
        {
            return new LoftAlert
            {
                FilePath = status.SourceType,
                Severity = "Critical",
                Summary = $"Interface '{status.SourceType}' has gone silent (no successful health check)",
                Timestamp = DateTime.UtcNow,
                ErrorCount = (int)status.ErrorCount,
                WarningCount = 0,
                MessageType = "dead_interface",
                AlertKind = "dead-interface",
                InterfaceId = status.InterfaceId,
                Details =
                {
                    $"Consecutive health-check failures: {status.ConsecutiveFailures}",
                    $"Messages received since start: {status.MessagesReceived}",
                    status.LastMessageAt is { } lastMessage
                        ? $"Last message at: {lastMessage:O}"
                        : "No messages received since the source started"
                }
            };
        }

        private static LoftAlert BuildTrafficSilenceAlert(MessageSourceStatus status, string label, int minutes)
        {
            return new LoftAlert
            {
                FilePath = status.InterfaceId ?? label,
                Severity = "Critical",
                Summary = $"Interface '{label}' traffic silent for {minutes}m (transport up)",
                Timestamp = DateTime.UtcNow,
                ErrorCount = 0,
                WarningCount = 0,
                MessageType = "dead_interface",
                AlertKind = "dead-interface",
                InterfaceId = status.InterfaceId,
                Details =
                {
                    "The source socket/poll is healthy but no message has arrived within its silence_threshold.",
                    status.LastMessageAt is { } lastMessage
                        ? $"Last message at: {lastMessage:O}"
                        : "No last-message timestamp.",
                    $"Messages received since start: {status.MessagesReceived}"
                }
            };
        }

        private static LoftAlert BuildNeverAliveAlert(MessageSourceStatus status, string label, TimeSpan window)
        {
            return new LoftAlert
            {
                FilePath = status.InterfaceId ?? label,
                Severity = "Critical",
                Summary = $"Interface '{label}' never received its first message within {(int)window.TotalMinutes}m of start",
                Timestamp = DateTime.UtcNow,
                ErrorCount = 0,
                WarningCount = 0,
                MessageType = "dead_interface",
                AlertKind = "dead-interface",
                InterfaceId = status.InterfaceId,
                Details =
                {
                    "The source has been running since service start but has never received a message — the go-live cut-over failure mode.",
                    $"Arming window: {window}"
                }
            };
        }
    }
}
