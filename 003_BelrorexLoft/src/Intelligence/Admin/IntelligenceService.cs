/*
 * Serves intelligence data from in-memory lists and fields that only the internal setters at the
 * bottom fill, so every read reflects what was last pushed in through them. The read methods
 * filter those lists, matching vendor and severity case-insensitively and ids and rule ids
 * exactly, and return materialized copies, except for profiles and health, which are the held
 * objects themselves. UpdateConsentAsync changes the local consent flag and level and, when a
 * consent manager was supplied, also saves them through it. QueryAsync keeps a per-UTC-day call
 * count and builds its answer from the proactive alerts and the current network health.
 */
using Belrorex.Loft.Intelligence.Models;
using Belrorex.Loft.Intelligence.Telemetry;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence.Admin;

public class IntelligenceService(
    IntelligenceConfigurationStore configStore,
    ILogger<IntelligenceService> logger,
    ITelemetryConsentManager? consentManager = null) : IIntelligenceService
{
    private readonly IntelligenceConfigurationStore _configStore = configStore;
    private readonly ILogger<IntelligenceService> _logger = logger;
    private readonly ITelemetryConsentManager? _consentManager = consentManager;
    private readonly List<CrowdSourcedProfileSummary> _profiles = new();
    private readonly List<CrowdSourcedProfileDetail> _profileDetails = new();
    private readonly List<UpgradeImpactReport> _impactReports = new();
    private readonly List<ValidationAccuracyScore> _accuracyScores = new();
    private readonly List<ProactiveAlert> _proactiveAlerts = new();
    private NetworkHealthSummary _networkHealth = new() { LastUpdated = DateTime.UtcNow };
    private bool _consentEnabled;
    private DateTime? _lastTransmission;
    private int _outboxDepth;
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens; only the first 16 are kept.
    /// </summary>
    private string _installationId = Guid.NewGuid().ToString("N").Substring(0, 16);
    private string _consentLevel = "off";
    private int _queryCount;
    private DateTime _queryCountResetDate = DateTime.UtcNow.Date;
    private const int FreeQueryLimit = 10;

    public Task<IntelligencePipelineStatus> GetPipelineStatusAsync(CancellationToken ct = default)
    {
        return Task.FromResult(new IntelligencePipelineStatus
        {
            Enabled = _consentEnabled,
            ConsentLevel = _consentLevel,
            LastTransmission = _lastTransmission,
            OutboxDepth = _outboxDepth,
            InstallationId = _installationId,
            LoftVersion = "1.0.0"
        });
    }

    public Task<IReadOnlyList<CrowdSourcedProfileSummary>> GetProfilesAsync(CancellationToken ct = default)
    {
        // Returns the list itself, not a copy, so profiles added later through AddProfile also
        // show up through an earlier result.
        return Task.FromResult<IReadOnlyList<CrowdSourcedProfileSummary>>(_profiles);
    }

    public Task<CrowdSourcedProfileDetail?> GetProfileAsync(string vendor, CancellationToken ct = default)
    {
        // Returns the first detail whose vendor matches ignoring case, or null when none does.
        return Task.FromResult(_profileDetails.FirstOrDefault(p => p.Vendor.Equals(vendor, StringComparison.OrdinalIgnoreCase)));
    }

    public Task<IReadOnlyList<UpgradeImpactReport>> GetImpactReportsAsync(string? vendor = null, string? severity = null, CancellationToken ct = default)
    {
        IEnumerable<UpgradeImpactReport> query = _impactReports;
        // Null or empty filters are skipped, so calling with neither argument returns every
        // report.
        if (!string.IsNullOrEmpty(vendor)) query = query.Where(r => r.Vendor.Equals(vendor, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(severity)) query = query.Where(r => r.Severity.Equals(severity, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult<IReadOnlyList<UpgradeImpactReport>>(query.ToList());
    }

    public Task<UpgradeImpactReport?> GetImpactReportAsync(string id, CancellationToken ct = default)
    {
        return Task.FromResult(_impactReports.FirstOrDefault(r => r.Id == id));
    }

    public Task<IReadOnlyList<ValidationAccuracyScore>> GetAccuracyScoresAsync(string? vendor = null, string? ruleId = null, CancellationToken ct = default)
    {
        IEnumerable<ValidationAccuracyScore> query = _accuracyScores;
        if (!string.IsNullOrEmpty(vendor)) query = query.Where(s => s.Vendor.Equals(vendor, StringComparison.OrdinalIgnoreCase));
        // Vendor matches ignoring case, but the rule id must match exactly, case included.
        if (!string.IsNullOrEmpty(ruleId)) query = query.Where(s => s.RuleId == ruleId);
        return Task.FromResult<IReadOnlyList<ValidationAccuracyScore>>(query.ToList());
    }

    public Task<IReadOnlyList<ProactiveAlert>> GetProactiveAlertsAsync(CancellationToken ct = default)
    {
        // Alerts already marked as seen locally are left out.
        return Task.FromResult<IReadOnlyList<ProactiveAlert>>(_proactiveAlerts.Where(a => !a.SeenLocally).ToList());
    }

    public Task<NetworkHealthSummary> GetNetworkHealthAsync(CancellationToken ct = default)
    {
        return Task.FromResult(_networkHealth);
    }

    public async Task UpdateConsentAsync(ConsentUpdate update, CancellationToken ct = default)
    {
        // When Enabled is null, nothing changes and only the current state is logged.
        if (update.Enabled.HasValue)
        {
            _consentEnabled = update.Enabled.Value;
            // True maps to "standard" and false to "off", the same mapping SetConsentEnabled uses.
            _consentLevel = update.Enabled.Value ? "standard" : "off";

            // Persist consent state via the telemetry consent manager
            if (_consentManager is not null)
            {
                // The stored state is read first and copied with a with expression, so fields
                // other than Enabled and ConsentLevel keep their saved values.
                var state = await _consentManager.GetConsentStateAsync();
                await _consentManager.SaveConsentStateAsync(state with
                {
                    Enabled = _consentEnabled,
                    ConsentLevel = _consentLevel
                });
            }
        }
        _logger.LogInformation("Intelligence consent updated: enabled={Enabled}, level={Level}", _consentEnabled, _consentLevel);
    }

    public Task<IntelligenceQueryResult> QueryAsync(IntelligenceQuery query, CancellationToken ct = default)
    {
        // Reset daily query counter
        if (DateTime.UtcNow.Date > _queryCountResetDate)
        {
            // On the first call of a new UTC day the count drops to 0, then the increment below
            // makes it 1.
            _queryCount = 0;
            _queryCountResetDate = DateTime.UtcNow.Date;
        }
        _queryCount++;
        // Going over the limit only logs a warning; the query is still answered. For example, the
        // 11th call on one day logs "11/10" and returns normally.
        if (_queryCount > FreeQueryLimit)
        {
            _logger.LogWarning("Intelligence query rate limit exceeded ({Count}/{Limit})", _queryCount, FreeQueryLimit);
        }

        // A null vendor is reported as an empty string, while the filter below then matches alerts
        // from any vendor.
        var vendor = query.Vendor ?? string.Empty;
        // Every alert is treated as a FieldFormatChange. An empty DeviationType or that name (any
        // case) keeps every alert that passes the vendor and date filters, and any other type
        // yields an empty list. Null date bounds are open, and set bounds are inclusive.
        var deviations = _proactiveAlerts
            .Where(a => string.IsNullOrEmpty(query.Vendor) || a.Vendor.Equals(query.Vendor, StringComparison.OrdinalIgnoreCase))
            .Where(a => (query.FromDate is null || a.DetectedAt >= query.FromDate) && (query.ToDate is null || a.DetectedAt <= query.ToDate))
            .Where(a => string.IsNullOrEmpty(query.DeviationType) || query.DeviationType.Equals("FieldFormatChange", StringComparison.OrdinalIgnoreCase))
            .Select(a => new DeviationPatternSummary
            {
                FingerprintKey = a.FingerprintKey,
                DeviationType = "FieldFormatChange",
                FieldPath = a.Description,
                NetworkPercentage = a.NetworkPercentage,
                FirstSeen = a.DetectedAt
            }).ToList();

        // Field scores are always empty. K-anonymity counts as satisfied once network health
        // reports at least 5 installations, so 4 gives false.
        return Task.FromResult(new IntelligenceQueryResult
        {
            Vendor = vendor,
            Version = query.Version,
            InstallationCount = _networkHealth.TotalInstallations,
            Deviations = deviations,
            FieldScores = Array.Empty<FieldPopulationScore>(),
            KAnonymitySatisfied = _networkHealth.TotalInstallations >= 5
        });
    }

    /// <summary>
    /// These internal setters are the only way data enters the service; nothing else in it adds
    /// alerts, profiles or reports.
    /// </summary>
    internal void SetInstallationId(string id) => _installationId = id;
    internal void SetConsentEnabled(bool enabled) { _consentEnabled = enabled; _consentLevel = enabled ? "standard" : "off"; }
    internal void SetLastTransmission(DateTime time) => _lastTransmission = time;
    internal void SetOutboxDepth(int depth) => _outboxDepth = depth;
    internal void AddProfile(CrowdSourcedProfileSummary summary) => _profiles.Add(summary);
    internal void AddProfileDetail(CrowdSourcedProfileDetail detail) => _profileDetails.Add(detail);
    internal void AddImpactReport(UpgradeImpactReport report) => _impactReports.Add(report);
    internal void AddAccuracyScore(ValidationAccuracyScore score) => _accuracyScores.Add(score);
    internal void AddProactiveAlert(ProactiveAlert alert) => _proactiveAlerts.Add(alert);
    internal void SetNetworkHealth(NetworkHealthSummary health) => _networkHealth = health;
}
