using System;
using System.Collections.Generic;
using System.Text.Json;
using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.Evidence;

/// <summary>
/// Category→cost matrix. <b>The default Values are an UNCITED, DEMO-GRADE PLACEHOLDER</b> — a
/// build-time assumption, not audited rework data. A value is overridden only by an explicit
/// config via <see cref="FromJson"/> (an external digest adopted on purpose); it is never
/// "resolved" from an observed distribution inside this assembly. The record is therefore an
/// <b>anchor</b> for sensitivity replay, not a measured average.
/// </summary>
public sealed class CatchCostMatrix
{
    /// <summary>True when the matrix is <see cref="Default"/>.</summary>
    public bool IsVendorDefault { get; }

    private readonly IReadOnlyDictionary<CatchCategory, long> _centsByCategory;

    public CatchCostMatrix(IReadOnlyDictionary<CatchCategory, long> centsByCategory)
        : this(centsByCategory, isVendorDefault: false)
    {
    }

    private CatchCostMatrix(IReadOnlyDictionary<CatchCategory, long> centsByCategory, bool isVendorDefault)
    {
        _centsByCategory = centsByCategory ?? throw new ArgumentNullException(nameof(centsByCategory));
        IsVendorDefault = isVendorDefault;
    }

    /// <summary>
    /// Categories absent from the map cost 0; a configured matrix never falls back to Default
    /// values.
    /// </summary>
    public long CentsFor(CatchCategory category)
        => _centsByCategory.TryGetValue(category, out var c) ? c : 0L;

    /// <summary>Loads overrides from a JSON object of <c>{ "Category": cents, ... }</c>; unknown keys ignored.</summary>
    public static CatchCostMatrix FromJson(string json)
    {
        // A JSON literal null gives an empty matrix. Non-integer values make deserialization
        // throw.
        var raw = JsonSerializer.Deserialize<Dictionary<string, long>>(json)
                  ?? new Dictionary<string, long>();
        var map = new Dictionary<CatchCategory, long>();
        foreach (var (key, cents) in raw)
        {
            // Key matching ignores case, and a later key differing only by case overwrites an
            // earlier one. Numeric strings also parse as enum values.
            if (Enum.TryParse<CatchCategory>(key, ignoreCase: true, out var cat))
                map[cat] = cents;
        }

        // The public constructor is used, so a loaded matrix reports IsVendorDefault false even if
        // its values equal Default.
        return new CatchCostMatrix(map);
    }

    /// <summary>
    /// Illustrative, high-end clinical-integration failure costing in US cents. UNCITED — see type records.
    /// </summary>
    public static CatchCostMatrix Default { get; } = new(new Dictionary<CatchCategory, long>
    {
        [CatchCategory.MedicationOrderMalformed] = 800000L,
        [CatchCategory.LabResultCorrupted]       = 800000L,
        [CatchCategory.PatientIdentityMismatch]  = 500000L,
        [CatchCategory.CriticalFieldMissing]     = 300000L,
        [CatchCategory.Other]                    = 100000L,

        // X12 transaction-family keys.
        [CatchCategory.X12ClaimStructuralFailure]             = 200000L,
        [CatchCategory.X12RemittanceStructuralFailure]        = 150000L,
        [CatchCategory.X12AcknowledgmentStructuralFailure]    = 60000L,
        [CatchCategory.X12EnvelopeIntegrityFailure]           = 400000L,
    }, isVendorDefault: true);
}

/// <summary>
/// Estimates a catch's cost from category × rule severity. Accepts <b>no ROI factor</b> — a
/// caller cannot express "apply the N× multiplier" even by accident.
///
/// <para>Two bases, never mixed in one row: <see cref="CostBasis"/> anchor vs <see cref="CostBasis.Labor"/>
/// (cited <see cref="LaborCostBasis"/>). Public docs must pick one label; labor never adds to anchor.</para>
/// </summary>
public sealed class CatchCostModel : ICatchCostModel
{
    private readonly CatchCostMatrix _matrix;
    private readonly LaborCostBasis? _labor;

    public CatchCostModel(CatchCostMatrix? matrix = null, LaborCostBasis? labor = null)
    {
        // Passing no matrix selects Default, which labels anchor-only estimates as
        // AnchorVendorDefault.
        _matrix = matrix ?? CatchCostMatrix.Default;
        _labor = labor;
    }

    public long EstimateCents(CatchCategory category, ValidationResult? validation)
        => Estimate(category, validation).AnchorCents;

    public CatchCostEstimate Estimate(CatchCategory category, ValidationResult? validation)
    {
        var severityWeight = SeverityWeight(validation);
        // With an 800000-cent anchor and warnings only, 800000 × 0.25 = 200000 cents; halves round
        // away from zero.
        var anchor = (long)Math.Round(_matrix.CentsFor(category) * severityWeight, MidpointRounding.AwayFromZero);

        // The anchor is still computed and reported alongside labor, but Basis becomes Labor.
        // EstimateCents returns the anchor even when labor is configured.
        if (_labor is { } labor)
        {
            var hours = labor.HoursFor(category);
            var laborCents = labor.CentsFor(category, severityWeight);
            return new CatchCostEstimate
            {
                AnchorCents = anchor,
                LaborCents = laborCents,
                Basis = CostBasis.Labor,
                LaborLoadedRateCents = labor.LoadedHourlyRateCents,
                LaborTicketHours = hours.TicketHandlingHours,
                LaborTraceHours = hours.EngineerTraceHours,
            };
        }

        return new CatchCostEstimate
        {
            AnchorCents = anchor,
            LaborCents = null,
            Basis = _matrix.IsVendorDefault ? CostBasis.AnchorVendorDefault : CostBasis.AnchorConfigured,
        };
    }

    /// <summary>Scales the category anchor by severity; NEVER layers a ROI multiplier (none exists here).</summary>
    private static double SeverityWeight(ValidationResult? validation)
    {
        // A null result costs nothing. Any error gives the full weight 1.0. Warnings alone give
        // 0.25, and neither gives 0.
        if (validation == null) return 0.0;
        if (validation.ErrorCount > 0) return 1.0;
        return validation.WarningCount > 0 ? 0.25 : 0.0;
    }
}

/// <summary>
/// Cited loaded labor basis.
/// Converts per-category hours to cents: hours × loaded $/hr × severity.
/// </summary>
public sealed class LaborCostBasis
{
    public long LoadedHourlyRateCents { get; }

    private readonly LaborHours _defaultHours;
    private readonly IReadOnlyDictionary<CatchCategory, LaborHours> _hoursByCategory;

    public LaborCostBasis(
        long loadedHourlyRateCents,
        LaborHours defaultHours,
        IReadOnlyDictionary<CatchCategory, LaborHours>? hoursByCategory = null)
    {
        // A zero rate is accepted and makes every labor estimate 0 cents.
        if (loadedHourlyRateCents < 0)
            throw new ArgumentOutOfRangeException(nameof(loadedHourlyRateCents), "Loaded labor rate cannot be negative.");
        LoadedHourlyRateCents = loadedHourlyRateCents;
        _defaultHours = defaultHours ?? throw new ArgumentNullException(nameof(defaultHours));
        // Categories without their own entry use the default hours.
        _hoursByCategory = hoursByCategory ?? new Dictionary<CatchCategory, LaborHours>();
    }

    public LaborHours HoursFor(CatchCategory category)
        => _hoursByCategory.TryGetValue(category, out var h) ? h : _defaultHours;

    public long CentsFor(CatchCategory category, double severityWeight)
    {
        var hours = HoursFor(category);
        // With a rate of 10000 cents, TotalHours of 2.5 and weight 0.25, the result is 10000 × 2.5
        // × 0.25 = 6250 cents.
        var raw = LoadedHourlyRateCents * hours.TotalHours * severityWeight;
        return (long)Math.Round(raw, MidpointRounding.AwayFromZero);
    }

    public static LaborCostBasis FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (!root.TryGetProperty("loadedHourlyRateCents", out var rateEl))
            throw new FormatException("Labor cost config requires 'loadedHourlyRateCents'.");
        // GetInt64 throws if the value is not a number or does not fit a long. A negative rate
        // reaches the constructor and is rejected there.
        var rate = rateEl.GetInt64();

        if (!root.TryGetProperty("defaultHours", out var defEl) || defEl.ValueKind != JsonValueKind.Object)
            throw new FormatException("Labor cost config requires a 'defaultHours' object.");
        var defaultHours = ParseHours(defEl);

        var byCat = new Dictionary<CatchCategory, LaborHours>();
        // byCategory is optional. Unknown category names and non-object entries are skipped
        // without error.
        if (root.TryGetProperty("byCategory", out var catEl) && catEl.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in catEl.EnumerateObject())
            {
                if (!Enum.TryParse<CatchCategory>(prop.Name, ignoreCase: true, out var cat)) continue;
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                byCat[cat] = ParseHours(prop.Value);
            }
        }

        return new LaborCostBasis(rate, defaultHours, byCat);
    }

    private static LaborHours ParseHours(JsonElement el)
    {
        // A missing hours field counts as 0, while a present non-numeric one makes GetDouble
        // throw.
        var ticket = el.TryGetProperty("ticketHandlingHours", out var t) ? t.GetDouble() : 0.0;
        var trace = el.TryGetProperty("engineerTraceHours", out var e) ? e.GetDouble() : 0.0;
        return new LaborHours(ticket, trace);
    }
}
