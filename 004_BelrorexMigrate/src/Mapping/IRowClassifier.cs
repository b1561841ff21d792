using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping;

/// <summary>Chooses which FHIR resource type a source row becomes.</summary>
/// <typeparam name="TResource">The base type the consuming transformer was built for.</typeparam>
public interface IRowClassifier<TResource> where TResource : Resource
{
    /// <summary>The resource type for the row, or null to skip the row.</summary>
    Type? Classify(ResourceRow row);
}
