using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Service for classifying detected HL7 deviations against baseline patterns.
/// </summary>
public interface IDeviationClassifier
{
    /// <summary>
    /// Classifies deviations in an HL7 message against the learned baseline.
    /// </summary>
    /// <param name="interfaceId">Interface identifier for baseline lookup</param>
    /// <param name="messageContent">Raw HL7 message content</param>
    /// <param name="baseline">Learned baseline for the interface</param>
    /// <param name="validationErrors">Validation errors detected during parsing</param>
    /// <returns>List of classified deviations</returns>
    IReadOnlyList<ClassifiedDeviation> Classify(
        string interfaceId,
        string messageContent,
        InterfaceBaseline baseline,
        IReadOnlyList<ValidationIssue> validationErrors);

    /// <summary>
    /// Classifies deviations from baseline confidence deviations.
    /// </summary>
    /// <param name="interfaceId">Interface identifier</param>
    /// <param name="baselineDeviation">Deviation from baseline confidence check</param>
    /// <returns>List of classified deviations</returns>
    IReadOnlyList<ClassifiedDeviation> ClassifyFromBaselineDeviation(
        string interfaceId,
        BaselineDeviation baselineDeviation);

    /// <summary>
    /// Classifies deviations from field drift detected by the intelligence pipeline
    /// (e.g. PatternChange -> FieldFormatChange).
    /// </summary>
    ClassifiedDeviation ClassifyFromFieldDrift(string interfaceId, FieldDrift drift);
}
