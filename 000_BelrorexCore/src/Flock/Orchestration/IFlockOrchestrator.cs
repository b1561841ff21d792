using Belrorex.Core;
using Belrorex.Flock.Core;
using Belrorex.Flock.Core.Model;
using Belrorex.Flock.Generation;
using Belrorex.Flock.Learning;
using Belrorex.Flock.Output;

namespace Belrorex.Flock.Orchestration;

/// <summary>
/// Runs Flock's work for one session: connect to a database and read its schema (or take one from
/// DDL or the library), learn profiles from its rows, generate synthetic populations as jobs, and
/// seed a population into a database, dry-run it, and clean the seeded rows up again.
/// </summary>
public interface IFlockOrchestrator
{
    /// <summary>Connects with <paramref name="connectionString"/> and makes the database's schema the current one.</summary>
    Task<Result<DatabaseSchema>> ConnectAsync(string provider, string connectionString);

    /// <summary>The current schema.</summary>
    Task<Result<DatabaseSchema>> GetSchemaAsync();

    /// <summary>The current schema as a Mermaid ER diagram.</summary>
    Task<Result<string>> VisualizeSchemaAsync();

    /// <summary>Makes the library schema <paramref name="name"/> the current one.</summary>
    Task<Result<DatabaseSchema>> UseLibrarySchemaAsync(string name);

    /// <summary>Parses <paramref name="ddl"/> and makes its tables the current schema.</summary>
    Task<Result<DdlIngestResult>> IngestDdlSchemaAsync(string ddl, string provider);

    /// <summary>Samples up to <paramref name="sampleSize"/> rows of each table of the connected database into a new stored profile.</summary>
    Task<Result<SchemaProfile>> LearnAsync(int sampleSize);

    Task<Result<IReadOnlyList<ProfileSummary>>> ListProfilesAsync();

    Task<Result<SchemaProfile>> GetProfileAsync(string name);

    /// <summary>Starts a generation job; the value is its id.</summary>
    Task<Result<string>> StartGenerationAsync(PopulationOptions options);

    Task<Result<GenerationJob>> GetJobStatusAsync(string id);

    /// <summary>A finished job's population as files (name → content) in <paramref name="format"/>: <c>sql</c>, <c>csv</c> or <c>json</c>.</summary>
    Task<Result<IReadOnlyDictionary<string, string>>> ExportAsync(string id, string format);

    Task<Result<PopulationStatistics>> GetJobAnalyticsAsync(string id);

    /// <summary>Seeds the latest finished population into the database of <paramref name="connectionString"/>, or with <paramref name="dryRun"/> only says what it would write.</summary>
    Task<Result<SeedSummary>> SeedSummaryAsync(string connectionString, string provider, bool dryRun);

    /// <summary>Deletes every row Flock seeded into the database; the value is how many rows.</summary>
    Task<Result<int>> CleanupAsync(string connectionString, string provider);
}
