using Microsoft.Extensions.Logging;
using Belrorex.Loft.Intelligence.Cloud.Models;
using System.Text.Json;

namespace Belrorex.Loft.Intelligence.Cloud;

/// <summary>
/// Intelligence Cloud aggregation engine.
/// Processes accepted telemetry batches into anonymous feature profiles.
///
/// Aggregation rules:
///   - Field population rates represent the proportion of installations
///     where the field is confirmed populated
///   - Validation failure rates represent the proportion of installations
///     where the rule failed
/// </summary>
public class AggregationEngine : IAggregationEngine
{
    private readonly ILogger<AggregationEngine> _logger;

    public AggregationEngine(ILogger<AggregationEngine> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Runs an aggregation pass. Currently yields no profiles.
    /// </summary>
    public Task<IReadOnlyList<AggregatedProfile>> RunAggregationAsync(
        CancellationToken ct = default)
    {
        return Task.FromResult<IReadOnlyList<AggregatedProfile>>([]);
    }

    /// <summary>
    /// Processes a batch of accepted telemetry records into aggregated profiles.
    /// Groups records by VendorSignature + Hl7Version dimension and produces
    /// one AggregatedProfile per dimension.
    /// </summary>
    public IReadOnlyList<AggregatedProfile> Aggregate(
        IReadOnlyList<TelemetryInboxRecord> records)
    {
        // Payloads that fail to parse or deserialize to null are dropped; only a JsonException is
        // caught, so any other parse error ends the whole call.
        var parsed = records
            .Select(r => (Record: r, Payload: TryParseBatch(r.PayloadJson)))
            .Where(x => x.Payload != null)
            .Select(x => (RawRecord: x.Record, Payload: x.Payload!))
            .ToList();

        // Group by dimension key
        var dimensions = new Dictionary<string, DimensionAccumulator>();

        // Dimensions persist across records, so record order decides where validation patterns and
        // deviations land: they only reach dimensions created by earlier entries.
        foreach (var (record, payload) in parsed)
        {
            // Process interface metadata — grouped by vendor+version
            foreach (var metadata in payload.InterfaceMetadata)
            {
                var vendor = metadata.VendorSignature ?? "Unknown";
                var version = metadata.Hl7Version ?? "Unknown";
                // A vendor "V" with version "2.5" gives the key "V:2.5"; a null in either part
                // becomes "Unknown".
                var key = $"{vendor}:{version}";

                if (!dimensions.TryGetValue(key, out var acc))
                {
                    acc = new DimensionAccumulator(vendor, version, key);
                    dimensions[key] = acc;
                }

                acc.AddInterfaceMetadata(record.InstallationId, metadata);
            }

            // Process validation patterns — no vendor dimension directly,
            // so apply to all dimension accumulators that share the same
            // vendor (validation patterns are per-installation ground truth)
            foreach (var pattern in payload.ValidationPatterns)
            {
                // The trailing colon in the prefix keeps vendor "V" from matching "VX:2.5".
                var vendor = pattern.VendorSignature ?? "Unknown";
                // Apply to all dimensions for this vendor
                var matchingKeys = dimensions.Keys
                    .Where(k => k.StartsWith($"{vendor}:"))
                    .ToList();

                foreach (var matchingKey in matchingKeys)
                    dimensions[matchingKey].AddValidationPattern(record.InstallationId, pattern);

                // Once this fallback exists, later patterns for the same vendor match it by prefix
                // instead of creating another one.
                if (matchingKeys.Count == 0)
                {
                    // No interface metadata yet for this vendor in this batch.
                    // Create a minimal dimension for the validation pattern.
                    var fallbackKey = $"{vendor}:Unknown";
                    if (!dimensions.TryGetValue(fallbackKey, out var fallbackAcc))
                    {
                        fallbackAcc = new DimensionAccumulator(vendor, "Unknown", fallbackKey);
                        dimensions[fallbackKey] = fallbackAcc;
                    }
                    fallbackAcc.AddValidationPattern(record.InstallationId, pattern);
                }
            }

            // Process deviation fingerprints
            foreach (var deviation in payload.DeviationFingerprints)
            {
                // Deviation fingerprints are relative to content hashes —
                // apply to all dimensions as a statistical signal
                foreach (var acc in dimensions.Values)
                    acc.AddDeviation(record.InstallationId, deviation);
            }
        }

        return dimensions.Values.Select(acc => acc.BuildProfile()).ToList();
    }

    /// <summary>
    /// Returns null on malformed JSON so the batch is skipped rather than failing the pass.
    /// </summary>
    private TelemetryBatchPayload? TryParseBatch(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<TelemetryBatchPayload>(json);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse telemetry batch payload");
            return null;
        }
    }

    /// <summary>
    /// Holds one vendor:version dimension. Installations added through metadata or validation
    /// patterns share one set, which is the denominator for field population rates.
    /// </summary>
    private class DimensionAccumulator
    {
        private readonly string _vendor;
        private readonly string _version;
        private readonly string _dimensionKey;
        private readonly HashSet<string> _installations = new();
        private readonly Dictionary<string, Dictionary<string, bool>> _fieldPopulationByInstallation = new();
        private readonly Dictionary<string, Dictionary<string, bool>> _validationByInstallation = new();
        private readonly Dictionary<string, int> _zSegmentCounts = new();
        private readonly Dictionary<string, int> _deviationCounts = new();

        public DimensionAccumulator(string vendor, string version, string dimensionKey)
        {
            _vendor = vendor;
            _version = version;
            _dimensionKey = dimensionKey;
        }

        public void AddInterfaceMetadata(string installationId, InterfaceMetadataPayload metadata)
        {
            _installations.Add(installationId);

            if (!_fieldPopulationByInstallation.TryGetValue(installationId, out var fields))
            {
                fields = new Dictionary<string, bool>();
                _fieldPopulationByInstallation[installationId] = fields;
            }

            // Flags are OR-ed per installation, so true never reverts: false then true gives true,
            // and true then false stays true.
            foreach (var (field, populated) in metadata.FieldPopulationBitmap)
            {
                // If any confirmed observation says populated, mark it populated
                if (!fields.ContainsKey(field) || populated)
                    fields[field] = populated;
            }

            // Counts each reported occurrence, not distinct installations; one installation
            // reporting a segment twice adds 2.
            foreach (var segment in metadata.ZSegmentNames)
                _zSegmentCounts[segment] = _zSegmentCounts.GetValueOrDefault(segment) + 1;
        }

        public void AddValidationPattern(string installationId, ValidationPatternPayload pattern)
        {
            _installations.Add(installationId);

            if (!_validationByInstallation.TryGetValue(installationId, out var rules))
            {
                rules = new Dictionary<string, bool>();
                _validationByInstallation[installationId] = rules;
            }

            // Last write wins per installation and rule, unlike the OR applied to field
            // population.
            rules[pattern.RuleId] = pattern.Passed;
        }

        public void AddDeviation(string installationId, DeviationPayload deviation)
        {
            // Counts every occurrence and does not add the installation to the installation set.
            _deviationCounts[deviation.DeviationType] =
                _deviationCounts.GetValueOrDefault(deviation.DeviationType) + 1;
        }

        public AggregatedProfile BuildProfile()
        {
            // Compute field population rates — proportion of installations
            // where each field is confirmed populated
            var allFields = _fieldPopulationByInstallation.Values
                .SelectMany(d => d.Keys)
                .Distinct()
                .ToList();

            var fieldRates = new Dictionary<string, double>();
            foreach (var field in allFields)
            {
                var populatedCount = _fieldPopulationByInstallation.Values
                    .Count(d => d.TryGetValue(field, out var p) && p);
                // Installations that only sent validation patterns still count in the denominator:
                // 4 installations with 3 populated gives 0.75, even if one of the 4 sent no
                // metadata.
                fieldRates[field] = (double)populatedCount / _installations.Count;
            }

            // Compute validation failure rates — proportion of installations
            // where each rule failed
            var allRules = _validationByInstallation.Values
                .SelectMany(d => d.Keys)
                .Distinct()
                .ToList();

            var validationRates = new Dictionary<string, double>();
            foreach (var rule in allRules)
            {
                var failedCount = _validationByInstallation.Values
                    .Count(d => d.TryGetValue(rule, out var passed) && !passed);
                // The denominator is only installations that reported this rule: 5 reporting with
                // 1 failure gives 0.2.
                var totalCount = _validationByInstallation.Values
                    .Count(d => d.ContainsKey(rule));
                validationRates[rule] = totalCount > 0 ? (double)failedCount / totalCount : 0;
            }

            // ZSegmentCatalog and DeviationFrequencies reference this accumulator's own
            // dictionaries, while ContributingInstallations is a new set.
            return new AggregatedProfile
            {
                VendorSignature = _vendor,
                Hl7Version = _version,
                MessageType = "Aggregate",
                DimensionKey = _dimensionKey,
                AggregationDate = DateTime.UtcNow,
                InstallationCount = _installations.Count,
                FieldPopulationRates = fieldRates,
                ValidationFailureRates = validationRates,
                ZSegmentCatalog = _zSegmentCounts,
                DeviationFrequencies = _deviationCounts,
                ContributingInstallations = new HashSet<string>(_installations)
            };
        }
    }
}
