/*
 * Immutable summary of HL7 message statistics for one vendor signature, version, message type and
 * dimension key; every identifying value is required, so it must be set in the object initializer.
 */
namespace Belrorex.Loft.Intelligence.Cloud.Models;

public record AggregatedProfile
{
    public required string VendorSignature { get; init; }
    public required string Hl7Version { get; init; }
    public required string MessageType { get; init; }
    public required string DimensionKey { get; init; }
    public required DateTime AggregationDate { get; init; }
    public required int InstallationCount { get; init; }

    /// <summary>
    /// Each map and the set default to empty, so an omitted initializer never yields null; record
    /// equality compares these collections by reference, not by content.
    /// </summary>
    public IReadOnlyDictionary<string, double> FieldPopulationRates { get; init; } =
        new Dictionary<string, double>();

    public IReadOnlyDictionary<string, double> ValidationFailureRates { get; init; } =
        new Dictionary<string, double>();

    public IReadOnlyDictionary<string, int> ZSegmentCatalog { get; init; } =
        new Dictionary<string, int>();

    public IReadOnlyDictionary<string, int> DeviationFrequencies { get; init; } =
        new Dictionary<string, int>();

    public IReadOnlySet<string> ContributingInstallations { get; init; } = new HashSet<string>();
}
