using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Npgsql;
using Belrorex.Loft.Data;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// <see cref="ICohortDocumentService"/> over the Loft durable store the Bridge is configured with:
/// PostgreSQL when a connection string is set, otherwise the SQLite file. The table is created (if
/// missing) on first use with the schema in <see cref="SchemaSql"/>.
/// </summary>
public sealed class CohortDocumentService : ICohortDocumentService
{
    /// <summary>The <c>cohort_document</c> table (the same text for PostgreSQL and SQLite; <c>created_at</c> is ISO 8601 UTC).</summary>
    public const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS cohort_document (
            document_id   TEXT NOT NULL PRIMARY KEY,
            cohort_id     TEXT NOT NULL,
            document_type TEXT NOT NULL,
            content       TEXT NOT NULL,
            created_at    TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_cohort_document_cohort ON cohort_document (cohort_id, created_at);
        """;

    private const string SelectColumns = "SELECT document_id, cohort_id, document_type, content, created_at FROM cohort_document";

    private readonly LoftDataConfiguration _configuration;

    public CohortDocumentService(LoftDataConfiguration configuration) => _configuration = configuration;

    /// <inheritdoc />
    public async Task<IReadOnlyList<CohortDocument>> GetByCohortAsync(string cohortId, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE cohort_id = @cohort ORDER BY created_at, document_id";
        AddParameter(cmd, "cohort", cohortId);
        return await ReadAllAsync(cmd, ct);
    }

    /// <inheritdoc />
    public async Task<CohortDocument?> GetAsync(string documentId, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE document_id = @id";
        AddParameter(cmd, "id", documentId);
        return (await ReadAllAsync(cmd, ct)).FirstOrDefault();
    }

    private async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        DbConnection connection;
        if (!string.IsNullOrEmpty(_configuration.PostgresConnectionString))
        {
            connection = new NpgsqlConnection(_configuration.PostgresConnectionString);
        }
        else
        {
            var path = _configuration.SqliteDbPath
                ?? throw new InvalidOperationException("Loft persistence names neither a PostgreSQL connection nor a SQLite file.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        }

        await connection.OpenAsync(ct);
        await using var ddl = connection.CreateCommand();
        ddl.CommandText = SchemaSql;
        await ddl.ExecuteNonQueryAsync(ct);
        return connection;
    }

    private static void AddParameter(DbCommand cmd, string name, string value)
    {
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        cmd.Parameters.Add(parameter);
    }

    private static async Task<IReadOnlyList<CohortDocument>> ReadAllAsync(DbCommand cmd, CancellationToken ct)
    {
        var documents = new List<CohortDocument>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            documents.Add(new CohortDocument(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)));
        }
        return documents;
    }
}
