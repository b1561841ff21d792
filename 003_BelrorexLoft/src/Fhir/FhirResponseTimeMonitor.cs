/*
 * Keeps a bounded history of response times per FHIR endpoint and turns it into p50/p95/p99
 * statistics and, when needed, a warning alert. RecordResponseTime feeds each timing into that
 * endpoint's window. GetStats takes a sorted snapshot of the window and interpolates percentiles
 * from it. CheckAndAlertAsync calls GetStats and sends an alert through every registered provider
 * when p95 is above the configured threshold.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Fhir;

public sealed class FhirResponseTimeMonitor
{
    private readonly IAlertProviderRegistry _alertRegistry;
    private readonly ILoftMetricsStore _metricsStore;
    private readonly ILogger<FhirResponseTimeMonitor> _logger;

    /// <summary>
    /// Holds one window per endpoint URL, created lazily on the first recorded time and never
    /// removed, so memory grows with the number of distinct URLs.
    /// </summary>
    private readonly ConcurrentDictionary<string, SlidingWindow> _windows = new();

    public FhirResponseTimeMonitor(
        IAlertProviderRegistry alertRegistry,
        ILoftMetricsStore metricsStore,
        ILogger<FhirResponseTimeMonitor> logger)
    {
        _alertRegistry = alertRegistry ?? throw new ArgumentNullException(nameof(alertRegistry));
        _metricsStore = metricsStore ?? throw new ArgumentNullException(nameof(metricsStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Record a response time for the specified endpoint.
    /// </summary>
    public void RecordResponseTime(string endpointUrl, double responseTimeMs, int windowSize = 100)
    {
        // The windowSize argument only matters when the window is created; later calls with a
        // different size keep the existing capacity.
        var window = _windows.GetOrAdd(endpointUrl, _ => new SlidingWindow(windowSize));
        window.Add(responseTimeMs);
    }

    /// <summary>
    /// Get current response time statistics for an endpoint.
    /// </summary>
    public FhirResponseTimeStats? GetStats(string endpointUrl)
    {
        // Returns null for an endpoint never recorded or with an empty window, which makes
        // CheckAndAlertAsync return without alerting.
        if (!_windows.TryGetValue(endpointUrl, out var window) || window.Count == 0)
            return null;

        // All three percentiles come from this one snapshot, so they stay consistent even while
        // other threads keep adding samples.
        var sorted = window.GetSortedValues();

        return new FhirResponseTimeStats
        {
            EndpointUrl = endpointUrl,
            P50Ms = Percentile(sorted, 50),
            P95Ms = Percentile(sorted, 95),
            P99Ms = Percentile(sorted, 99),
            SampleCount = sorted.Length,
            ComputedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Check if the endpoint needs an alert based on configured thresholds,
    /// and send alert if p95 exceeds threshold.
    /// </summary>
    public async Task CheckAndAlertAsync(string endpointUrl, FhirEndpointOptions options, CancellationToken ct = default)
    {
        var stats = GetStats(endpointUrl);
        if (stats == null) return;

        // The comparison is strict, so a p95 exactly at the threshold does not alert. Nothing
        // suppresses repeats, so every call made while p95 stays above the threshold sends another
        // alert.
        if (stats.P95Ms > options.AlertThresholdMs)
        {
            var alert = new LoftAlert
            {
                FilePath = endpointUrl,
                Severity = "WARNING",
                Summary = $"FHIR endpoint response time p95={stats.P95Ms:F0}ms exceeds threshold of {options.AlertThresholdMs}ms",
                Timestamp = DateTime.UtcNow,
                ErrorCount = 0,
                WarningCount = 1,
                MessageType = "FHIR_RESPONSE_TIME",
                SendingApplication = "Belrorex Loft",
                Details = new List<string>
                {
                    $"Endpoint: {endpointUrl}",
                    $"p50={stats.P50Ms:F0}ms, p95={stats.P95Ms:F0}ms, p99={stats.P99Ms:F0}ms",
                    $"Sample count: {stats.SampleCount}",
                    $"Threshold: {options.AlertThresholdMs}ms"
                }
            };

            _logger.LogWarning("FHIR response time alert: p95={P95}ms for {Url}", stats.P95Ms, endpointUrl);
            await _alertRegistry.SendAlertToAllAsync(alert, ct);
        }
    }

    /// <summary>
    /// Uses linear interpolation over positions 0 to n-1. For example, p95 of 5 values gives index
    /// 3.8, so the result is sorted[3] plus 0.8 times the gap to sorted[4].
    /// </summary>
    private static double Percentile(double[] sorted, int percentile)
    {
        if (sorted.Length == 0) return 0;
        if (sorted.Length == 1) return sorted[0];

        var index = (percentile / 100.0) * (sorted.Length - 1);
        var lower = (int)Math.Floor(index);
        var upper = (int)Math.Ceiling(index);

        // The index landed on a whole position, as with p50 of 5 values at index 2, so no
        // interpolation is needed.
        if (lower == upper) return sorted[lower];

        var fraction = index - lower;
        return sorted[lower] + fraction * (sorted[upper] - sorted[lower]);
    }

    /// <summary>
    /// A fixed-capacity first-in-first-out buffer. Every member takes the same lock, so concurrent
    /// adds and reads never see the queue half updated.
    /// </summary>
    private sealed class SlidingWindow
    {
        private readonly int _maxSize;
        private readonly Queue<double> _values;
        private readonly object _lock = new();

        public SlidingWindow(int maxSize)
        {
            _maxSize = maxSize;
            _values = new Queue<double>(maxSize);
        }

        public int Count
        {
            get
            {
                lock (_lock) return _values.Count;
            }
        }

        public void Add(double value)
        {
            lock (_lock)
            {
                // Drops the oldest sample first, so the window holds at most the _maxSize most
                // recent values.
                if (_values.Count >= _maxSize)
                    _values.Dequeue();
                _values.Enqueue(value);
            }
        }

        public double[] GetSortedValues()
        {
            lock (_lock)
            {
                // Sorts a copy, so the queue keeps its arrival order for later evictions.
                var arr = _values.ToArray();
                Array.Sort(arr);
                return arr;
            }
        }
    }
}
