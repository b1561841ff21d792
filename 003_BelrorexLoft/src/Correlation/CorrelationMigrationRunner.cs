/*
 * Brings the correlation PostgreSQL database up to date with the SQL scripts embedded in this
 * assembly, using DbUp. RunMigrations first creates the database if it is missing. It then builds
 * an upgrader that applies only the scripts DbUp's journal has not recorded, and turns every
 * outcome, including thrown exceptions, into a Result. RunMigrationsAsync only runs that blocking
 * work on the thread pool, and DbUpLogger forwards DbUp's output to the injected ILogger.
 */
using System.Reflection;
using DbUp;
using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Correlation;

/// <summary>
/// Runs DbUp migrations for the Belrorex.Loft correlation database.
/// Embeds SQL scripts from Migrations/ and applies any that haven't been run yet.
/// </summary>
public sealed class CorrelationMigrationRunner
{
    private readonly string _connectionString;
    private readonly ILogger<CorrelationMigrationRunner> _logger;

    public CorrelationMigrationRunner(
        string connectionString,
        ILogger<CorrelationMigrationRunner> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// Ensure the correlation database exists and run all pending migrations.
    /// </summary>
    public Result RunMigrations()
    {
        try
        {
            // Creates the target database when it does not exist, so that the upgrader below can
            // connect to it.
            EnsureDatabase.For.PostgresqlDatabase(_connectionString);

            var upgrader = DeployChanges.To
                .PostgresqlDatabase(_connectionString)
                .WithScriptsEmbeddedInAssembly(
                    typeof(CorrelationMigrationRunner).Assembly,
                    name => name.Contains("Belrorex.Loft.Correlation.Migrations") && name.EndsWith(".sql"))
                .WithTransactionPerScript()
                .LogTo(new DbUpLogger(_logger))
                .Build();

            // When nothing is pending, the method only logs and returns success.
            if (!upgrader.IsUpgradeRequired())
            {
                _logger.LogInformation("Correlation schema is up to date");
                return Result.Success();
            }

            var upgradeResult = upgrader.PerformUpgrade();

            if (upgradeResult.Successful)
            {
                _logger.LogInformation(
                    "Correlation migrations applied successfully ({Count} scripts)",
                    upgradeResult.Scripts.Count());
                return Result.Success();
            }

            _logger.LogError(upgradeResult.Error, "Correlation migration failed: {Message}",
                upgradeResult.Error.Message);
            return Result.Failure($"Migration failed: {upgradeResult.Error.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error running correlation migrations");
            return Result.Failure($"Migration error: {ex.Message}");
        }
    }

    public Task<Result> RunMigrationsAsync()
    {
        // The DbUp work is synchronous, so this wrapper only moves it onto a thread-pool thread;
        // it takes no cancellation token.
        return Task.Run(RunMigrations);
    }

    /// <summary>
    /// DbUp logger implementation that bridges to Microsoft.Extensions.Logging.
    /// </summary>
    private sealed class DbUpLogger : DbUp.Engine.Output.IUpgradeLog
    {
        private readonly ILogger _logger;

        public DbUpLogger(ILogger logger) => _logger = logger;

        /// <summary>
        /// DbUp's format strings are passed to ILogger as message templates, together with their
        /// arguments.
        /// </summary>
        public void LogTrace(string format, params object[] args) => _logger.LogTrace(format, args);
        public void LogDebug(string format, params object[] args) => _logger.LogDebug(format, args);
        public void LogInformation(string format, params object[] args) => _logger.LogInformation(format, args);
        public void LogWarning(string format, params object[] args) => _logger.LogWarning(format, args);
        public void LogError(string format, params object[] args) => _logger.LogError(format, args);
        public void LogError(Exception ex, string format, params object[] args) => _logger.LogError(ex, format, args);
    }
}
