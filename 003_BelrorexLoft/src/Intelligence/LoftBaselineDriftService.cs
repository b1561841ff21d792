/*
 * Reports the open deviation fingerprints seen within a time window, ranked for display, together
 * with whether a baseline exists and is valid. An interface id narrows both the baseline lookup
 * and the fingerprint query, and without one the baseline flags stay false. Each fingerprint is
 * copied into a drift record, so the baseline and fingerprint services are only read.
 */
namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Reads explicitly expected baselines and already persisted deviation findings.
/// It never learns or mutates baseline state.
/// </summary>
public sealed class LoftBaselineDriftService : ILoftBaselineDriftService
{
    /// <summary>
    /// Passed as the query Limit, so at most this many drifts are requested for one summary.
    /// </summary>
    private const int MaxDrifts = 50;
    private readonly IBaselineService _baseline;
    private readonly IFingerprintService _fingerprints;

    public LoftBaselineDriftService(IBaselineService baseline, IFingerprintService fingerprints)
    {
        _baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
        _fingerprints = fingerprints ?? throw new ArgumentNullException(nameof(fingerprints));
    }

    public async Task<LoftDriftSummary> ExplainAsync(
        string? interfaceId,
        TimeSpan window,
        DeviationSeverity? minimumSeverity,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace id means every interface, and a padded id such as " orders "
        // is trimmed to "orders" before use.
        var scoped = string.IsNullOrWhiteSpace(interfaceId) ? null : interfaceId.Trim();
        var baselineAvailable = false;
        var baselineValid = false;
        if (scoped is not null)
        {
            // A failed lookup leaves both flags false, so BaselineValid can only be true when
            // BaselineAvailable is also true.
            var baselines = await _baseline.GetBaselineAsync(scoped, ct).ConfigureAwait(false);
            if (baselines.IsSuccess)
            {
                baselineAvailable = true;
                baselineValid = baselines.Value.IsValid;
            }
        }

        // Uses UTC, so a one-hour window asks for fingerprints at or after the current UTC time
        // minus one hour.
        var since = DateTime.UtcNow - window;
        var fingerprints = await _fingerprints.GetFingerprintsAsync(new FingerprintQuery
        {
            InterfaceId = scoped,
            Status = FingerprintStatus.Open,
            Severity = minimumSeverity,
            FromTime = since,
            Limit = MaxDrifts,
        }, ct).ConfigureAwait(false);

        // Sorting happens after the capped query, so it orders the returned set but does not
        // choose which entries made the cap. Ties in severity go to the higher occurrence count,
        // then to ordinal field path order.
        var drifts = fingerprints
            .OrderByDescending(fingerprint => (int)fingerprint.Severity)
            .ThenByDescending(fingerprint => fingerprint.OccurrenceCount)
            .ThenBy(fingerprint => fingerprint.FieldPath, StringComparer.Ordinal)
            .Select(fingerprint => new LoftBaselineDrift
            {
                InterfaceId = fingerprint.InterfaceId,
                DeviationType = fingerprint.Type.ToString(),
                FieldPath = fingerprint.FieldPath,
                ChangedFrom = fingerprint.ExpectedPattern,
                ChangedTo = fingerprint.ObservedPattern,
                AffectedTraffic = fingerprint.OccurrenceCount,
                Criticality = fingerprint.Severity.ToString(),
                FirstSeenAt = fingerprint.FirstSeenAt,
                LastSeenAt = fingerprint.LastSeenAt,
            })
            .ToArray();

        // The scope label falls back to a readable phrase when no interface was given.
        return new LoftDriftSummary
        {
            Scope = scoped ?? "all monitored interfaces",
            BaselineAvailable = baselineAvailable,
            BaselineValid = baselineValid,
            Drifts = drifts,
        };
    }
}
