using DbUp;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Correlation;

namespace Belrorex.Loft.Data;

/// <summary>
/// Applies the PostgreSQL schema at startup when <see cref="LoftDataConfiguration.RunMigrationsOnStartup"/>
/// is set: the correlation scripts (through <see cref="CorrelationMigrationRunner"/>, which also
/// creates the database when missing) and then the embedded repository scripts
/// (<c>Belrorex.Loft.Data.Migrations.Postgres.*.sql</c>). Without a PostgreSQL connection string it
/// does nothing. A failed migration stops the start.
/// </summary>
public sealed class LoftMigrationHostedService : IHostedService
{
    private readonly LoftDataConfiguration _config;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<LoftMigrationHostedService> _logger;

    public LoftMigrationHostedService(LoftDataConfiguration config, ILoggerFactory loggerFactory)
    {
        _config = config;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<LoftMigrationHostedService>();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_config.RunMigrationsOnStartup || string.IsNullOrEmpty(_config.PostgresConnectionString))
            return Task.CompletedTask;

        return Task.Run(() =>
        {
            var correlation = new CorrelationMigrationRunner(
                _config.PostgresConnectionString, _loggerFactory.CreateLogger<CorrelationMigrationRunner>()).RunMigrations();
            if (correlation.IsFailure)
                throw new InvalidOperationException(correlation.Error.Message);

            var upgrade = DeployChanges.To
                .PostgresqlDatabase(_config.PostgresConnectionString)
                .WithScriptsEmbeddedInAssembly(
                    typeof(LoftMigrationHostedService).Assembly,
                    name => name.StartsWith("Belrorex.Loft.Data.Migrations.Postgres.", StringComparison.Ordinal) && name.EndsWith(".sql", StringComparison.Ordinal))
                .WithTransactionPerScript()
                .LogToNowhere()
                .Build()
                .PerformUpgrade();

            if (!upgrade.Successful)
                throw new InvalidOperationException($"Loft schema migration failed: {upgrade.Error.Message}", upgrade.Error);

            _logger.LogInformation("Loft schema is up to date ({Count} scripts applied)", upgrade.Scripts.Count());
        }, cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
