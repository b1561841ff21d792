namespace Belrorex.Loft.Intelligence.Models;

/// <summary>
/// Types of de-identified telemetry collected by the intelligence pipeline.
/// </summary>
public enum TelemetryType
{
    /// <summary>MSH header metadata + interface identifiers (application::facility pairs).</summary>
    InterfaceMetadata,
    /// <summary>Message structure fingerprints (field counts, delimiters, version) - no field values.</summary>
    MessageTemplate,
    /// <summary>Validation pass/fail patterns per profile, rule ID frequencies.</summary>
    ValidationPattern,
    /// <summary>Deviation fingerprints from Deviation Intelligence (already de-identified).</summary>
    DeviationFingerprint,
    /// <summary>Code system usage frequency (LOINC, SNOMED, ICD-10 - counts only, no values).</summary>
    TerminologyDistribution
}
