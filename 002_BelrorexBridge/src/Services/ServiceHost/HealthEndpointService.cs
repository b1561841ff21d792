/*
 * Serves a JSON health snapshot over HTTP on the configured port. ExecuteAsync starts an
 * HttpListener and then loops, accepting one request at a time and handing each to
 * HandleRequestAsync without awaiting it. HandleRequestAsync gets its data from
 * BuildHealthResponseAsync, which reads the source statuses and the alert count and passes the
 * plain values to HealthResponseBuilder.Build. The result is serialized with snake_case names and
 * written as the response body. StopAsync stops and closes the listener before the base class
 * stops the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;
using Belrorex.Loft.Metrics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrorex.Bridge.Services.ServiceHost
{
    /// <summary>
    /// Response model for the health endpoint.
    /// </summary>
    public class ServiceHealthResponse
    {
        /// <summary>
        /// Build always sets this to "healthy", even when no source is running; the shown code
        /// never reports any other value.
        /// </summary>
        public string Status { get; set; } = "healthy";
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Whole seconds since this service instance was created, truncated: 90.7 seconds becomes
        /// 90.
        /// </summary>
        public int UptimeSeconds { get; set; }
        public ListenerHealthInfo[] Listeners { get; set; } = Array.Empty<ListenerHealthInfo>();
        public ServiceHealthMetrics Metrics { get; set; } = new();
    }

    public class ServiceHealthMetrics
    {
        /// <summary>
        /// Filled from the sum of every source's MessagesReceived counter, so it counts from each
        /// source's start rather than from the calendar day.
        /// </summary>
        public int MessagesToday { get; set; }
        public int ErrorsToday { get; set; }
        /// <summary>
        /// Alerts in the last 24 hours from the metrics store, or 0 when that read fails.
        /// </summary>
        public int AlertsToday { get; set; }
    }

    public class ListenerHealthInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// Either "active" or "stopped", taken from the source's IsRunning flag.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public DateTimeOffset? LastMessage { get; set; }
        public int? Connections { get; set; }
    }

    /// <summary>
    /// Assembles the <see cref="ServiceHealthResponse"/> from already-read data.
    /// It is a pure function with no I/O and no DI, so it can be unit-tested
    /// without starting an HttpListener. <c>HealthEndpointService.BuildHealthResponseAsync</c>
    /// calls it after performing the async store and registry reads.
    /// </summary>
    public static class HealthResponseBuilder
    {
        /// <summary>
        /// ToArray enumerates the listeners once, so a lazy sequence is evaluated only at build
        /// time.
        /// </summary>
        public static ServiceHealthResponse Build(
            string version,
            int uptimeSeconds,
            IEnumerable<ListenerHealthInfo> listeners,
            int messagesToday,
            int errorsToday,
            int alertsToday)
        {
            // Takes only already-read values and touches no store or registry, so tests can check
            // the JSON shape directly.
            return new ServiceHealthResponse
            {
                Status = "healthy",
                Version = version,
                UptimeSeconds = uptimeSeconds,
                Listeners = listeners.ToArray(),
                Metrics = new ServiceHealthMetrics
                {
                    MessagesToday = messagesToday,
                    ErrorsToday = errorsToday,
                    AlertsToday = alertsToday
                }
            };
        }
    }

    /// <summary>
    /// Exposes a small HTTP health endpoint on the configured port.
    /// Returns JSON with uptime, listener status, and metrics.
    /// </summary>
    public class HealthEndpointService : BackgroundService
    {
        private readonly ServiceHostConfig _config;
        private readonly IMessageSourceRegistry _registry;
        private readonly ILoftMetricsStore _metricsStore;
        private readonly ILogger<HealthEndpointService> _logger;
        private HttpListener? _listener;
        private readonly DateTime _startTime = DateTime.UtcNow;
        /// <summary>
        /// Computed once per process from the assembly's informational version; it falls back to
        /// "dev" when the attribute is absent.
        /// </summary>
        private static readonly string Version =
            typeof(HealthEndpointService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev";

        /// <summary>
        /// SnakeCaseLower turns UptimeSeconds into uptime_seconds and MessagesToday into
        /// messages_today in the response.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = false
        };

        public HealthEndpointService(
            ServiceHostConfig config,
            IMessageSourceRegistry registry,
            ILoftMetricsStore metricsStore,
            ILogger<HealthEndpointService> logger)
        {
            _config = config;
            _registry = registry;
            _metricsStore = metricsStore;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _listener = new HttpListener();
            // The "+" host wildcard matches any host name on the port. If Start fails, the error
            // is logged and ExecuteAsync returns, so the endpoint stays down while the rest of the
            // host keeps running.
            _listener.Prefixes.Add($"http://+:{_config.HealthPort}/");

            try
            {
                _listener.Start();
                _logger.LogInformation("Health endpoint started on port {Port}", _config.HealthPort);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start health endpoint on port {Port}", _config.HealthPort);
                return;
            }

            // This delay never completes on its own and finishes only when stoppingToken is
            // cancelled, which lets WhenAny abandon a pending accept at shutdown.
            var stopTask = Task.Delay(-1, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var contextTask = _listener.GetContextAsync();
                    var completed = await Task.WhenAny(contextTask, stopTask).ConfigureAwait(false);

                    // The stop task won the race, so the pending GetContextAsync is left behind
                    // and the accept loop ends.
                    if (completed != contextTask)
                    {
                        break;
                    }

                    var context = await contextTask.ConfigureAwait(false);
                    // Each request is handled fire-and-forget, so the listener
                    // can keep accepting new requests while a slow read is in flight.
                    _ = HandleRequestAsync(context);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (HttpListenerException)
                {
                    break;
                }
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Health endpoint stopping");
            // Null-conditional because StopAsync can run before ExecuteAsync has created the
            // listener.
            _listener?.Stop();
            _listener?.Close();
            await base.StopAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task HandleRequestAsync(HttpListenerContext context)
        {
            try
            {
                var response = await BuildHealthResponseAsync().ConfigureAwait(false);
                var json = JsonSerializer.Serialize(response, JsonOptions);
                var buffer = Encoding.UTF8.GetBytes(json);

                context.Response.ContentType = "application/json";
                // The length is the UTF-8 byte count of the JSON, not its character count, so
                // multi-byte characters are measured correctly.
                context.Response.ContentLength64 = buffer.Length;
                context.Response.StatusCode = 200;
                await context.Response.OutputStream.WriteAsync(buffer).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Health endpoint request failed");
                context.Response.StatusCode = 500;
            }
            finally
            {
                // Runs on both the success path and the failure path, so every accepted request is
                // closed and its connection released.
                context.Response.Close();
            }
        }

        internal async Task<ServiceHealthResponse> BuildHealthResponseAsync()
        {
            // If this read throws, the exception reaches HandleRequestAsync, which logs it and
            // answers with 500.
            var statuses = _registry.GetSourceStatuses();
            var uptimeSeconds = (int)(DateTime.UtcNow - _startTime).TotalSeconds;

            // Name is the configured source name, falling back to SourceType for unnamed sources.
            var listeners = statuses.Select(s => new ListenerHealthInfo
            {
                Name = s.Name ?? s.SourceType,
                Type = s.SourceType,
                Status = s.IsRunning ? "active" : "stopped",
                LastMessage = s.LastMessageAt
            }).ToArray();

            // Read the alert count for the last 24 hours from the metrics store.
            // If the read fails, report 0.
            int alertsToday = 0;
            try
            {
                // Only this read is guarded, so a failing metrics store lowers the alert count to
                // 0 without failing the whole response.
                alertsToday = await _metricsStore.GetAlertCountAsync(TimeSpan.FromHours(24)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Health endpoint: failed to read alert count from metrics store; reporting 0");
            }

            // The long counters are summed across sources and cast to int: two sources with 10 and
            // 5 messages give messages_today 15.
            return HealthResponseBuilder.Build(
                Version,
                uptimeSeconds,
                listeners,
                (int)statuses.Sum(s => s.MessagesReceived),
                (int)statuses.Sum(s => s.ErrorCount),
                alertsToday);
        }
    }
}
