using Belrorex.Loft.Contracts;
using Belrorex.Loft.Data;
using Belrorex.Loft.Extensions;

namespace Belrorex.Bridge.Configuration;

/// <summary>
/// Turns on Loft persistence from configuration: PostgreSQL when a connection string is given
/// (<c>ConnectionStrings:loft</c>, or <c>Loft:Database:ConnectionString</c> with
/// <c>Loft:Database:Provider</c> = postgres), otherwise SQLite files under the data folder.
/// </summary>
public static class LoftPersistenceExtensions
{
    /// <summary>The Loft data settings the configuration names.</summary>
    public static LoftDataConfiguration LoftDataConfiguration(IConfiguration configuration)
    {
        var postgres = configuration.GetConnectionString("loft");
        if (string.IsNullOrWhiteSpace(postgres)
            && string.Equals(configuration["Loft:Database:Provider"], "postgres", StringComparison.OrdinalIgnoreCase))
        {
            postgres = configuration["Loft:Database:ConnectionString"];
        }

        // The metrics store is SQLite either way, so its file stays under the data folder.
        var metricsDb = Path.Combine(BridgeDataFolder.DataPath(configuration), "loft", "metrics.db");
        return string.IsNullOrWhiteSpace(postgres)
            ? new LoftDataConfiguration { SqliteDbPath = metricsDb }
            : new LoftDataConfiguration { PostgresConnectionString = postgres, SqliteDbPath = metricsDb };
    }

    /// <summary>Registers the Loft repository layer (and the Bridge's Loft settings) from configuration.</summary>
    public static WebApplicationBuilder EnableLoftPersistence(this WebApplicationBuilder builder)
    {
        builder.Services.Configure<LoftConfiguration>(builder.Configuration.GetSection(LoftConfiguration.SectionName));
        builder.Services.AddLoftPersistence(builder.Configuration);
        return builder;
    }

    /// <summary>
    /// Registers Loft (<c>AddLoft</c>) over the data the configuration names, with its local files under the
    /// data folder; the web host and the service host both call it.
    /// </summary>
    public static IServiceCollection AddLoftPersistence(this IServiceCollection services, IConfiguration configuration)
    {
        // AddLoft registers these with their ~/.belrorex defaults unless they are registered first.
        var loftPath = Path.Combine(BridgeDataFolder.DataPath(configuration), "loft");
        services.AddLoftSourceConfiguration(Path.Combine(loftPath, "sources.yaml"));
        services.AddLoftNetworkIntelligence(Path.Combine(loftPath, "metrics.db"), Path.Combine(loftPath, "intelligence.db"));
        services.AddSingleton<IContractStore>(new YamlContractStore(Path.Combine(loftPath, "contracts")));
        return services.AddLoft(LoftDataConfiguration(configuration));
    }
}
