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

        return string.IsNullOrWhiteSpace(postgres)
            ? new LoftDataConfiguration { SqliteDbPath = Path.Combine(BridgeDataFolder.DataPath(configuration), "loft", "metrics.db") }
            : new LoftDataConfiguration { PostgresConnectionString = postgres };
    }

    /// <summary>Registers the Loft repository layer (and the Bridge's Loft settings) from configuration.</summary>
    public static WebApplicationBuilder EnableLoftPersistence(this WebApplicationBuilder builder)
    {
        builder.Services.Configure<LoftConfiguration>(builder.Configuration.GetSection(LoftConfiguration.SectionName));
        builder.Services.AddLoft(LoftDataConfiguration(builder.Configuration));
        return builder;
    }
}
