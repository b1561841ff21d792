using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Creates the tables <see cref="PostgresEnterpriseRepository"/> queries, at host start, from the
/// embedded EnterpriseSchema.sql. The script is idempotent, so it runs on every start.
/// </summary>
public sealed class PostgresEnterpriseSchemaInitializer : IHostedService
{
    private readonly NpgsqlDataSource _dataSource;
    private readonly ILogger<PostgresEnterpriseSchemaInitializer> _logger;

    public PostgresEnterpriseSchemaInitializer(NpgsqlDataSource dataSource, ILogger<PostgresEnterpriseSchemaInitializer> logger)
    {
        _dataSource = dataSource;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var assembly = typeof(PostgresEnterpriseSchemaInitializer).Assembly;
        var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith("EnterpriseSchema.sql", StringComparison.Ordinal));
        using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
        var script = await reader.ReadToEndAsync(cancellationToken);

        await using var conn = await _dataSource.OpenConnectionAsync(cancellationToken);
        await using var cmd = new NpgsqlCommand(script, conn);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        _logger.LogInformation("Enterprise schema is in place");
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
