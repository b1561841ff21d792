namespace Belrorex.Core.Domain.Validation;

/// <summary>One entry of the clinical fault taxonomy: a stable id and a title for people.</summary>
public sealed record SemanticFaultDefinition(SemanticFaultClass FaultClass, string Id, string Title);

/// <summary>
/// The clinical fault taxonomy: the id and title of each <see cref="SemanticFaultClass"/>.
/// </summary>
public static class SemanticFaultTaxonomy
{
    private static readonly Dictionary<SemanticFaultClass, SemanticFaultDefinition> Definitions = new()
    {
        [SemanticFaultClass.UnknownCode] = new(SemanticFaultClass.UnknownCode, "F01", "Code not in the code system"),
        [SemanticFaultClass.SexCodeConflict] = new(SemanticFaultClass.SexCodeConflict, "F02", "Diagnosis conflicts with the patient's sex"),
        [SemanticFaultClass.AgeCodeConflict] = new(SemanticFaultClass.AgeCodeConflict, "F03", "Diagnosis conflicts with the patient's age"),
        [SemanticFaultClass.TemporalInconsistency] = new(SemanticFaultClass.TemporalInconsistency, "F04", "Events in an impossible order"),
    };

    /// <summary>The definition of a fault class.</summary>
    public static SemanticFaultDefinition GetDefinition(SemanticFaultClass faultClass) => Definitions[faultClass];
}
