namespace Belrorex.Loft.Intelligence.Models;

/// <summary>
/// Aggregated CE (Coded Element) coverage distribution by terminology category.
/// Contains no patient data; percentages only.
/// </summary>
public record TerminologyDistribution
{
    /// <summary>
    /// HL7 2.4 code system name (e.g., "HL70003" for event type, "HL70301" for observation type).
    /// </summary>
    public required string CodeSystem { get; init; }

    /// <summary>
    /// Dictionary of terminology category → percentage (0-100) in this batch.
    /// Examples: "LOINC" → 65.5, "SNOMED" → 22.1, "proprietary" → 12.4
    /// </summary>
    public required IReadOnlyDictionary<string, double> CategoryPercentages { get; init; }
}
