/*
 * Adds an IExportableTransformer singleton to a service collection for a given transformer type,
 * through either a typed or a polymorphic adapter. The arguments are checked when the registration
 * is made. Each factory resolves the transformer type itself from the container only when the
 * singleton is first built, so that type needs its own registration or GetRequiredService throws
 * at that point. The typed path lets TypedExportableAdapter derive the family name, and the
 * polymorphic path takes the family set from the caller. Every call adds another
 * IExportableTransformer registration and does not replace earlier ones.
 */
using Hl7.Fhir.Model;
using Microsoft.Extensions.DependencyInjection;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Mapping;

namespace Belrorex.Migrate.Bulk;

public static class SourceAdapterRegistration
{
    /// <summary>Registers a concrete transformer with the family declared by the caller.</summary>
    public static IServiceCollection AddTypedExportable<TTransformer, TFhirResource>(
        this IServiceCollection services, string adapterKey)
        where TTransformer : class, IResourceTransformer<TFhirResource>
        where TFhirResource : Resource
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterKey);
        services.AddSingleton<IExportableTransformer>(sp =>
        {
            var transformer = sp.GetRequiredService<TTransformer>();
            return new TypedExportableAdapter<TFhirResource>(adapterKey, transformer);
        });
        return services;
    }

    /// <summary>Registers an inner-type polymorphic transformer with an explicit family scope.</summary>
    public static IServiceCollection AddPolymorphicExportable<TTransformer>(this IServiceCollection services,
        string adapterKey, IReadOnlySet<string> requestedResourceFamilies)
        where TTransformer : class, IResourceTransformer<Resource>
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterKey);
        ArgumentNullException.ThrowIfNull(requestedResourceFamilies);
        services.AddSingleton<IExportableTransformer>(sp =>
        {
            var transformer = sp.GetRequiredService<TTransformer>();
            return new PolymorphicResourceExportableAdapter(adapterKey, transformer, requestedResourceFamilies);
        });
        return services;
    }
}
