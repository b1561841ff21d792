using Hl7.Fhir.Model;

namespace Belrorex.Migrate.Mapping.Classifiers;

/// <summary>
/// Always returns the consuming view's declared target type. Used for any view whose
/// type is provably invariant — a view that only ever produces one FHIR resource type
/// per the connector contract's sealed-view design principle.
/// </summary>
/// <typeparam name="TBaseResource">
/// The FHIR R4 base type this classifier trusts; the consuming transformer is
/// responsible for matching it.
/// </typeparam>
public sealed class NoOpRowClassifier<TBaseResource> : IRowClassifier<TBaseResource>
    where TBaseResource : Resource
{
    /// <inheritdoc />
    public Type Classify(ResourceRow row) => typeof(TBaseResource);
}
