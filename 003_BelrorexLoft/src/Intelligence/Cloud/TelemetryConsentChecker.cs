using Belrorex.Loft.Intelligence.Telemetry;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Consent check used by the cloud upload path.
///
/// Caches the effective consent value in-process so a config change takes
/// effect within one drain cycle without a DB round-trip on every buffer entry.
/// The cache is refreshed on every call to <see cref="RefreshAsync"/>.
/// </summary>
public class TelemetryConsentChecker : IConsentChecker
{
    /// <summary>
    /// Only consulted in the constructor and RefreshAsync; every consent read outside construction
    /// goes through RefreshAsync.
    /// </summary>
    private readonly ITelemetryConsentManager _consentManager;
    private readonly ILogger<TelemetryConsentChecker> _logger;
    /// <summary>
    /// volatile so IsTransmissionEnabled on the drain path sees a value written by a refresh on
    /// another thread without locking.
    /// </summary>
    private volatile bool _cachedEnabled;

    public TelemetryConsentChecker(
        ITelemetryConsentManager consentManager,
        ILogger<TelemetryConsentChecker> logger)
    {
        _consentManager = consentManager;
        _logger = logger;

        // Seed the cache from the DB synchronously at construction time so the
        // drain path is correct even before the first background drain cycle runs.
        _cachedEnabled = _consentManager.GetConsentStateAsync()
            .GetAwaiter().GetResult()
            .Enabled;
    }

    /// <inheritdoc/>
    public bool IsTransmissionEnabled => _cachedEnabled;

    /// <summary>
    /// Reads the current consent state from the database and updates the cache.
    /// Safe to call repeatedly — a failed refresh retains the previous cached value.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var state = await _consentManager.GetConsentStateAsync();
            // Compared before the write so a log entry appears only when the value actually flips,
            // not on every refresh.
            if (state.Enabled != _cachedEnabled)
            {
                _logger.LogInformation(
                    "Telemetry consent refreshed: transmission {State}",
                    state.Enabled ? "ENABLED" : "DISABLED");
            }
            _cachedEnabled = state.Enabled;
        }
        catch (Exception ex)
        {
            // The exception is swallowed so a failing read never interrupts the caller;
            // transmission keeps following the last successfully read consent.
            _logger.LogWarning(ex, "Consent refresh failed; retaining cached value ({Cached})", _cachedEnabled);
        }
    }
}
