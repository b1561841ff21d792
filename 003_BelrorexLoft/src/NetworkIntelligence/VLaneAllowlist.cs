using System.Collections.Generic;

namespace Belrorex.Loft.NetworkIntelligence;

/// <summary>
/// The V lane's own constant sender-scope allowlist, scoped to v-metric-pack-v1:
/// MSH.9 (R4), OBX.3/OBX.6 (R8), RXE.2 (R9), DG1.3 (R10), PV1.2 (R11). Counts, coded values,
/// and coded-presence only — never a concrete PHI value.
/// </summary>
public static class VLaneAllowlist
{
    /// <summary>The v-metric-pack-v1 leaves, in the contract's pinned order.</summary>
    public static IReadOnlyList<string> Leaves { get; } =
    [
        "MSH.9.1",
        "MSH.9.2",
        "OBX.3.1",
        "OBX.6.1",
        "RXE.2.1",
        "DG1.3.1",
        "PV1.2"
    ];

    /// <summary>
    /// Keys match case-insensitively, so "msh.9.1" is allowed too. Every key must also appear in
    /// Leaves, and both lists must change together. A null path never reaches the lookup, so both
    /// members return false or null for it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MetricRegisterRow> LeafRegisterRows =
        new Dictionary<string, MetricRegisterRow>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["MSH.9.1"] = MetricRegister.R4MessageMix,
            ["MSH.9.2"] = MetricRegister.R4MessageMix,
            ["OBX.3.1"] = MetricRegister.R8ObservationCodes,
            ["OBX.6.1"] = MetricRegister.R8ObservationCodes,
            ["RXE.2.1"] = MetricRegister.R9MedicationCodes,
            ["DG1.3.1"] = MetricRegister.R10DiagnosisCodes,
            ["PV1.2"] = MetricRegister.R11AlertHistory
        };

    /// <summary>Whether a leaf is on v-metric-pack-v1.</summary>
    public static bool IsAllowed(string fieldPath) =>
        fieldPath is not null && LeafRegisterRows.ContainsKey(fieldPath);

    /// <summary>The register row a leaf participates in, or null when the leaf is not on the pack.</summary>
    public static MetricRegisterRow? RegisterRowFor(string fieldPath) =>
        fieldPath is not null && LeafRegisterRows.TryGetValue(fieldPath, out var row) ? row : null;
}
