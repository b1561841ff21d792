using Hl7.Fhir.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Belrorex.Migrate.Analysis;
using Belrorex.Migrate.Bulk;

namespace Belrorex.Migrate.Mapping.Centricity;

/// <summary>
/// DI registration for the Centricity source adapter.
///
/// When this adapter is added, the caller must also register:
/// - <c>ISensitiveChartPolicy</c> — required by
///   <see cref="CentricityPatientTransformer"/> and
///   <see cref="CentricityProcedureTransformer"/>.
/// - <c>IRowClassifier&lt;Procedure&gt;</c> is registered by this adapter
///   (<see cref="CptRangeProcedureClassifier"/>) and is required by
///   <see cref="CentricityProcedureTransformer"/>.
/// </summary>
public static class CentricityServiceCollectionExtensions
{
    /// <summary>The registry key this adapter is keyed under.</summary>
    public const string AdapterKey = "centricity";

    /// <summary>Registers the Centricity pipeline mappers and their catalog only.</summary>
    public static IServiceCollection AddCentricityMappers(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps a caller's earlier CentricityWatermarks registration if one exists.
        services.TryAddSingleton<CentricityWatermarks>();

        // AddSingleton, not TryAdd, is used here: a later IRowClassifier<Procedure> registration
        // wins for single resolution, so a site classifier must be registered after this call.
        services.AddSingleton<IRowClassifier<Procedure>, CptRangeProcedureClassifier>();

        // Register concrete types first so the interface registrations below
        // resolve the same instance.
        services.AddSingleton<CentricityPatientTransformer>();
        services.AddSingleton<IResourceTransformer<Patient>>(sp =>
            sp.GetRequiredService<CentricityPatientTransformer>());

        services.AddSingleton<CentricityEncounterTransformer>();
        services.AddSingleton<IResourceTransformer<Encounter>>(sp =>
            sp.GetRequiredService<CentricityEncounterTransformer>());

        services.AddSingleton<CentricityObservationTransformer>();
        services.AddSingleton<IResourceTransformer<Observation>>(sp =>
            sp.GetRequiredService<CentricityObservationTransformer>());

        services.AddSingleton<CentricityConditionTransformer>();
        services.AddSingleton<IResourceTransformer<Condition>>(sp =>
            sp.GetRequiredService<CentricityConditionTransformer>());

        services.AddSingleton<CentricityMedicationRequestTransformer>();
        services.AddSingleton<IResourceTransformer<MedicationRequest>>(sp =>
            sp.GetRequiredService<CentricityMedicationRequestTransformer>());

        // Only the concrete type is registered because this transformer returns Resource, not one
        // typed resource.
        services.AddSingleton<CentricityProcedureTransformer>();

        // TryAddEnumerable keeps the catalog from being added twice if this method runs more than
        // once.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IMigrateMappingCatalog, CentricityMappingCatalog>());

        return services;
    }

    /// <summary>
    /// Opts each typed view (<c>FHIR_PATIENTVIEW</c>, <c>FHIR_ENCOUNTERVIEW</c>,
    /// <c>FHIR_OBSERVATIONVIEW</c>, <c>FHIR_CONDITIONVIEW</c>,
    /// <c>FHIR_MEDREQVIEW</c>) into the source-adapter bulk-extract surface via
    /// <c>SourceAdapterRegistration.AddTypedExportable</c>.
    /// <see cref="CentricityProcedureTransformer"/> returns <c>Resource</c>, so it is
    /// registered via <c>SourceAdapterRegistration.AddPolymorphicExportable</c>
    /// with an allowlist of resource type names.
    /// </summary>
    public static IServiceCollection AddCentricityExportables(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Every exportable is keyed under AdapterKey, so the registry finds them all as one
        // adapter.
        services.AddTypedExportable<CentricityPatientTransformer, Patient>(AdapterKey);
        services.AddTypedExportable<CentricityEncounterTransformer, Encounter>(AdapterKey);
        services.AddTypedExportable<CentricityObservationTransformer, Observation>(AdapterKey);
        services.AddTypedExportable<CentricityConditionTransformer, Condition>(AdapterKey);
        services.AddTypedExportable<CentricityMedicationRequestTransformer, MedicationRequest>(AdapterKey);

        services.AddPolymorphicExportable<CentricityProcedureTransformer>(
            AdapterKey,
            new HashSet<string>(new[]
            {
                nameof(Procedure),
            }, StringComparer.Ordinal));

        return services;
    }
}
