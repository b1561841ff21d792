/*
 * Raises one-time alerts for deviation patterns that a vendor's cached network profile reports but
 * that the local installation has not shown yet. Each pattern in the profile is skipped if it
 * names another vendor, was already alerted, or has a type-and-field pair found among the local
 * deviations; every other pattern becomes an alert. Alerted keys and alerts by id live in memory
 * for the life of the instance. AcknowledgeAlertAsync can flag only alerts this instance produced.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Products.Models;

namespace Belrorex.Loft.Intelligence.Products;

/// <summary>
/// Compares local observed deviations against known network deviation patterns.
/// Fires proactive alerts when a pattern seen in the network hasn't been observed locally yet.
/// </summary>
public class ProactiveDeviationAlerter : IProactiveDeviationAlerter
{
    private readonly INetworkProfileConsumer _profileConsumer;
    private readonly ILogger<ProactiveDeviationAlerter> _logger;
    /// <summary>
    /// Holds "vendor:fingerprint" keys. Nothing in this class removes them, so a pattern alerts at
    /// most once per vendor string, compared case-sensitively.
    /// </summary>
    private readonly HashSet<string> _firedAlertKeys = new();
    private readonly Dictionary<string, ProactiveAlert> _activeAlerts = new();

    public ProactiveDeviationAlerter(INetworkProfileConsumer profileConsumer, ILogger<ProactiveDeviationAlerter> logger)
    {
        _profileConsumer = profileConsumer;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ProactiveAlert>> CheckForProactiveAlertsAsync(
        string localVendor,
        IReadOnlyList<DeviationFingerprint> localDeviations,
        CancellationToken ct = default)
    {
        // Reads the cache held by the profile consumer. With no profile synced for this vendor,
        // there is nothing to compare and the result is empty.
        var profile = await _profileConsumer.GetProfileAsync(localVendor, ct);
        if (profile is null)
            return Array.Empty<ProactiveAlert>();

        // Keys take the form "Type:FieldPath" and are compared case-sensitively against
        // "DeviationType:AffectedField" below. The two sides must therefore render type and field
        // identically to count as already seen.
        var localFields = new HashSet<string>(
            localDeviations.Select(d => $"{d.Type}:{d.FieldPath}"));

        var alerts = new List<ProactiveAlert>();

        foreach (var pattern in profile.KnownDeviationPatterns)
        {
            if (!pattern.Vendor.Equals(localVendor, StringComparison.OrdinalIgnoreCase))
                continue;

            var alertKey = $"{localVendor}:{pattern.FingerprintHash}";
            if (_firedAlertKeys.Contains(alertKey))
                continue;

            var fieldKey = $"{pattern.DeviationType}:{pattern.AffectedField}";
            if (localFields.Contains(fieldKey))
                continue;

            var alert = new ProactiveAlert
            {
                AlertId = Guid.NewGuid().ToString("N")[..12],
                DeviationFingerprint = pattern.FingerprintHash,
                Vendor = localVendor,
                DeviationType = pattern.DeviationType,
                AffectedField = pattern.AffectedField,
                Description = pattern.Description,
                NetworkPercentage = pattern.NetworkPercentage,
                SeenLocally = false,
                RecommendedAction = pattern.RecommendedHealingRule
                    ?? $"Prepare for {pattern.AffectedField} {pattern.DeviationType} change. " +
                       $"{pattern.NetworkPercentage:P0} of {localVendor} installations affected.",
                FirstObservedInNetwork = pattern.FirstObserved,
                GeneratedAt = DateTime.UtcNow
            };

            alerts.Add(alert);
            // The key is recorded only after the alert is built, so a pattern that passes every
            // check is reported in this call and skipped in all later ones.
            _firedAlertKeys.Add(alertKey);
            _activeAlerts[alert.AlertId] = alert;

            _logger.LogInformation(
                "Proactive alert: {Vendor} {Field} deviation seen in {Pct:P0} of network, not yet local",
                localVendor, pattern.AffectedField, pattern.NetworkPercentage);
        }

        return alerts;
    }

    public Task AcknowledgeAlertAsync(string alertId, CancellationToken ct = default)
    {
        if (_activeAlerts.TryGetValue(alertId, out var alert))
        {
            // The record is copied with Acknowledged set and the copy replaces the stored entry.
            // An unknown id is ignored without error.
            _activeAlerts[alertId] = alert with { Acknowledged = true };
            _logger.LogInformation("Proactive alert {AlertId} acknowledged", alertId);
        }
        return Task.CompletedTask;
    }
}
