/*
 * Reports whether the timescaledb extension is installed in the PostgreSQL database behind the
 * data source. It probes once per instance and answers later calls from a cached flag. Any error
 * during the probe is logged and treated as unavailable, and that answer is cached as well.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Belrorex.Loft.Analytics;

/// <summary>
/// Probes PostgreSQL for the TimescaleDB extension. The result is cached
/// for the lifetime of the process — extensions don't come and go during runtime.
/// </summary>
public sealed class TimescaleDetector : ITimescaleDetector
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly ILogger<TimescaleDetector> _logger;
    /// <summary>
    /// Null until the first probe finishes; afterwards it holds the answer that every later call
    /// returns.
    /// </summary>
    private bool? _isAvailable;

    public TimescaleDetector(NpgsqlDataSource dataSource, ILogger<TimescaleDetector> logger)
    {
        _dataSource = dataSource;
        _logger = logger;
    }

    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        if (_isAvailable.HasValue)
            return _isAvailable.Value;

        try
        {
            await using var conn = await _dataSource.OpenConnectionAsync(ct);
            await using var cmd = new NpgsqlCommand(
                "SELECT COUNT(*) FROM pg_extension WHERE extname = 'timescaledb'", conn);
            // COUNT(*) comes back as a long, and a null scalar counts as zero.
            var count = (long)(await cmd.ExecuteScalarAsync(ct) ?? 0L);
            _isAvailable = count > 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to detect TimescaleDB — falling back to standard PostgreSQL");
            // Caching false here means a transient error is not retried by this instance.
            _isAvailable = false;
        }

        _logger.LogInformation("TimescaleDB available: {Available}", _isAvailable.Value);
        return _isAvailable.Value;
    }
}
