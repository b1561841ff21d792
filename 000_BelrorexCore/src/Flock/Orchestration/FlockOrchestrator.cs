using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Flock.Core;
using Belrorex.Flock.Core.Model;
using Belrorex.Flock.Generation;
using Belrorex.Flock.Learning;
using Belrorex.Flock.Output;
using Belrorex.Flock.SchemaLibrary;
using Belrorex.Flock.Seeding;
using Belrorex.Flock.Validation;
using Npgsql;

namespace Belrorex.Flock.Orchestration;

/// <summary>
/// <see cref="IFlockOrchestrator"/> for PostgreSQL. It keeps the session's connection, current schema
/// and generation jobs in memory; learned profiles and the seed ledger live under its data folder
/// (<c>profiles/</c>, <c>seeds/</c>). A seed writes the latest finished population into the tables of
/// the current schema as found in the target (all the target's tables when no schema is current).
/// </summary>
public sealed class FlockOrchestrator : IFlockOrchestrator
{
    private readonly ISchemaLibrary _library;
    private readonly PopulationGenerator _generator;
    private readonly FileSchemaProfileStore _profiles;
    private readonly SeedLedger _ledger;
    private readonly ConcurrentDictionary<string, JobState> _jobs = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    private string? _connectionString;
    private DatabaseSchema? _schema;
    private string? _lastProfileName;

    /// <summary>Keeps its state under <c>~/.belrorex/flock</c>.</summary>
    public FlockOrchestrator(ISchemaLibrary library, IDiagnosisDataSource diagnoses)
        : this(library, diagnoses, FlockPaths.DefaultRoot)
    {
    }

    /// <summary>Keeps its state under <paramref name="dataDirectory"/>.</summary>
    public FlockOrchestrator(ISchemaLibrary library, IDiagnosisDataSource diagnoses, string dataDirectory)
    {
        _library = library;
        _generator = new PopulationGenerator(diagnoses);
        _profiles = new FileSchemaProfileStore(Path.Combine(dataDirectory, "profiles"));
        _ledger = new SeedLedger(Path.Combine(dataDirectory, "seeds"));
    }

    public async Task<Result<DatabaseSchema>> ConnectAsync(string provider, string connectionString)
    {
        var normalized = FlockProvider.Normalize(provider);
        if (normalized.IsFailure)
            return Result<DatabaseSchema>.Failure(normalized.Error);

        var opened = await OpenAsync(connectionString);
        if (opened.IsFailure)
            return Result<DatabaseSchema>.Failure(opened.Error);

        await using var connection = opened.Value;
        var schema = await PostgresSchemaIntrospector.IntrospectAsync(connection);
        lock (_gate)
        {
            _connectionString = connectionString;
            _schema = schema;
        }

        return Result<DatabaseSchema>.Success(schema);
    }

    public Task<Result<DatabaseSchema>> GetSchemaAsync()
    {
        var schema = _schema;
        return Task.FromResult(schema is null
            ? Result<DatabaseSchema>.Failure(Error.Create("NOT_CONNECTED", "No schema yet: connect to a database, upload DDL or use a library schema."))
            : Result<DatabaseSchema>.Success(schema));
    }

    public async Task<Result<string>> VisualizeSchemaAsync()
    {
        var schema = await GetSchemaAsync();
        return schema.IsFailure ? Result<string>.Failure(schema.Error) : Result<string>.Success(MermaidSchemaRenderer.Render(schema.Value));
    }

    public Task<Result<DatabaseSchema>> UseLibrarySchemaAsync(string name)
    {
        var ddl = _library.GetDdl(name);
        if (ddl.IsFailure)
            return Task.FromResult(Result<DatabaseSchema>.Failure(ddl.Error));

        var parsed = DdlSchemaParser.Parse(ddl.Value, FlockProvider.Postgres);
        if (parsed.IsFailure)
            return Task.FromResult(Result<DatabaseSchema>.Failure(parsed.Error));

        var schema = parsed.Value.Schema with { Database = name };
        _schema = schema;
        return Task.FromResult(Result<DatabaseSchema>.Success(schema));
    }

    public Task<Result<DdlIngestResult>> IngestDdlSchemaAsync(string ddl, string provider)
    {
        var normalized = FlockProvider.Normalize(provider);
        if (normalized.IsFailure)
            return Task.FromResult(Result<DdlIngestResult>.Failure(normalized.Error));

        var parsed = DdlSchemaParser.Parse(ddl, normalized.Value);
        if (parsed.IsSuccess)
            _schema = parsed.Value.Schema;
        return Task.FromResult(parsed);
    }

    public async Task<Result<SchemaProfile>> LearnAsync(int sampleSize)
    {
        if (sampleSize <= 0)
            return Result<SchemaProfile>.Failure(Error.Validation("SampleSize must be greater than zero."));

        var connectionString = _connectionString;
        if (connectionString is null)
            return Result<SchemaProfile>.Failure(Error.Create("NOT_CONNECTED", "Learning reads a database: connect to one first."));

        var opened = await OpenAsync(connectionString);
        if (opened.IsFailure)
            return Result<SchemaProfile>.Failure(opened.Error);

        await using var connection = opened.Value;
        try
        {
            var schema = await PostgresSchemaIntrospector.IntrospectAsync(connection);
            var name = $"{FlockPaths.SafeFileName(connection.Database ?? "database")}-{DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture)}";
            var profile = await PostgresSchemaLearner.LearnAsync(connection, schema, sampleSize, name);
            await _profiles.SaveAsync(profile);
            _lastProfileName = profile.Name;
            return Result<SchemaProfile>.Success(profile);
        }
        catch (NpgsqlException ex)
        {
            return Result<SchemaProfile>.Failure(Error.Create("LEARN_ERROR", ex.Message));
        }
    }

    public async Task<Result<IReadOnlyList<ProfileSummary>>> ListProfilesAsync() =>
        Result<IReadOnlyList<ProfileSummary>>.Success(await _profiles.ListAsync());

    public Task<Result<SchemaProfile>> GetProfileAsync(string name) => _profiles.LoadAsync(name);

    public Task<Result<string>> StartGenerationAsync(PopulationOptions options)
    {
        var check = PopulationGenerator.Check(options);
        if (check.IsFailure)
            return Task.FromResult(Result<string>.Failure(check.Error));

        var state = new JobState(Guid.NewGuid().ToString("N")[..12], options, options.Seed ?? Random.Shared.Next(), DateTime.UtcNow);
        _jobs[state.Id] = state;
        _ = Task.Run(async () =>
        {
            try
            {
                var population = await _generator.GenerateAsync(options, state.Seed, DateOnly.FromDateTime(state.StartedAt), n => state.Generated = n);
                state.ValidationErrors = PopulationValidator.Validate(population).Count;
                state.Population = population;
                state.Status = GenerationJobStatus.Completed;
            }
            catch (Exception ex)
            {
                state.Error = ex.Message;
                state.Status = GenerationJobStatus.Failed;
            }
            finally
            {
                state.CompletedAt = DateTime.UtcNow;
            }
        });
        return Task.FromResult(Result<string>.Success(state.Id));
    }

    public Task<Result<GenerationJob>> GetJobStatusAsync(string id) =>
        Task.FromResult(_jobs.TryGetValue(id, out var state)
            ? Result<GenerationJob>.Success(state.Snapshot())
            : Result<GenerationJob>.Failure(Error.Create("NOT_FOUND", $"No generation job has id '{id}'.")));

    public async Task<Result<IReadOnlyDictionary<string, string>>> ExportAsync(string id, string format)
    {
        var population = Finished(id);
        if (population.IsFailure)
            return Result<IReadOnlyDictionary<string, string>>.Failure(population.Error);

        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        switch (format.Trim().ToLowerInvariant())
        {
            case "json":
                files["population.json"] = JsonSerializer.Serialize(population.Value, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
                break;
            case "csv":
                WriteCsv(population.Value, files);
                break;
            case "sql":
                var schema = _schema;
                if (schema is null)
                    return Result<IReadOnlyDictionary<string, string>>.Failure(Error.Create("NOT_CONNECTED", "A SQL export writes into a schema: connect, upload DDL or use a library schema first."));
                var profile = await ProfileFor(_jobs[id].Options);
                if (profile.IsFailure)
                    return Result<IReadOnlyDictionary<string, string>>.Failure(profile.Error);
                var plan = SeedPlanner.Plan(schema.Tables, population.Value, profile.Value, SeedTargetState.Empty);
                if (plan.IsFailure)
                    return Result<IReadOnlyDictionary<string, string>>.Failure(plan.Error);
                files["seed.sql"] = PostgresSeeder.RenderSql(plan.Value);
                break;
            default:
                return Result<IReadOnlyDictionary<string, string>>.Failure(Error.Validation($"Unknown export format '{format}'; use sql, csv or json."));
        }

        return Result<IReadOnlyDictionary<string, string>>.Success(files);
    }

    public Task<Result<PopulationStatistics>> GetJobAnalyticsAsync(string id)
    {
        var population = Finished(id);
        return Task.FromResult(population.IsFailure
            ? Result<PopulationStatistics>.Failure(population.Error)
            : Result<PopulationStatistics>.Success(PopulationStatistics.From(population.Value)));
    }

    public async Task<Result<SeedSummary>> SeedSummaryAsync(string connectionString, string provider, bool dryRun)
    {
        var normalized = FlockProvider.Normalize(provider);
        if (normalized.IsFailure)
            return Result<SeedSummary>.Failure(normalized.Error);

        var job = _jobs.Values.Where(j => j.Status == GenerationJobStatus.Completed).OrderByDescending(j => j.CompletedAt).FirstOrDefault();
        if (job?.Population is null)
            return Result<SeedSummary>.Failure(Error.Create("NO_POPULATION", "No finished population to seed: generate one first."));

        var profile = await ProfileFor(job.Options);
        if (profile.IsFailure)
            return Result<SeedSummary>.Failure(profile.Error);

        var opened = await OpenAsync(connectionString);
        if (opened.IsFailure)
            return Result<SeedSummary>.Failure(opened.Error);

        await using var connection = opened.Value;
        try
        {
            var target = await PostgresSchemaIntrospector.IntrospectAsync(connection);
            var tables = new List<TableSchema>();
            foreach (var wanted in _schema?.Tables ?? target.Tables)
            {
                var found = target.FindTable(wanted.Schema, wanted.Name);
                if (found is null)
                    return Result<SeedSummary>.Failure(Error.Create("SEED_PLAN_ERROR", $"The target database has no table {wanted.QualifiedName}."));
                tables.Add(found);
            }

            var state = await PostgresSeeder.ReadTargetStateAsync(connection, tables, target);
            var plan = SeedPlanner.Plan(tables, job.Population, profile.Value, state);
            if (plan.IsFailure)
                return Result<SeedSummary>.Failure(plan.Error);

            if (dryRun)
            {
                var planned = plan.Value.Tables.Select(t => new TableRowCount(t.Table.QualifiedName, t.Rows.Count)).ToList();
                var proof = new SeedProof(planned, SeedPlanner.CheckForeignKeys(plan.Value, state));
                return Result<SeedSummary>.Success(new SeedSummary(PostgresSeeder.RenderSql(plan.Value), proof, DryRun: true));
            }

            var runId = $"{job.Id}-{DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}";
            var counts = await PostgresSeeder.SeedAsync(connection, plan.Value, _ledger, connectionString, runId);
            var integrity = await PostgresSeeder.CheckIntegrityAsync(connection, plan.Value.Tables.Select(t => t.Table));
            var message = new StringBuilder($"Seeded {counts.Sum(c => c.Rows)} rows into {counts.Count} tables (run {runId}).");
            foreach (var warning in plan.Value.Warnings)
                message.Append(' ').Append(warning);
            return Result<SeedSummary>.Success(new SeedSummary(message.ToString(), new SeedProof(counts, integrity), DryRun: false));
        }
        catch (NpgsqlException ex)
        {
            return Result<SeedSummary>.Failure(Error.Create("SEED_ERROR", ex.Message));
        }
    }

    public async Task<Result<int>> CleanupAsync(string connectionString, string provider)
    {
        var normalized = FlockProvider.Normalize(provider);
        if (normalized.IsFailure)
            return Result<int>.Failure(normalized.Error);

        var opened = await OpenAsync(connectionString);
        if (opened.IsFailure)
            return Result<int>.Failure(opened.Error);

        await using var connection = opened.Value;
        try
        {
            return Result<int>.Success(await PostgresSeeder.CleanupAsync(connection, _ledger, connectionString));
        }
        catch (NpgsqlException ex)
        {
            return Result<int>.Failure(Error.Create("CLEANUP_ERROR", ex.Message));
        }
    }

    /// <summary>An open connection, or a CONNECTION_ERROR failure with the driver's or server's message.</summary>
    private static async Task<Result<NpgsqlConnection>> OpenAsync(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return Result<NpgsqlConnection>.Failure(Error.Validation("ConnectionString is required."));

        NpgsqlConnection? connection = null;
        try
        {
            connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync();
            return Result<NpgsqlConnection>.Success(connection);
        }
        catch (Exception ex) when (ex is NpgsqlException or ArgumentException or InvalidOperationException or TimeoutException)
        {
            if (connection is not null)
                await connection.DisposeAsync();
            return Result<NpgsqlConnection>.Failure(Error.Create("CONNECTION_ERROR", ex.Message));
        }
    }

    private async Task<Result<SchemaProfile?>> ProfileFor(PopulationOptions options)
    {
        var name = options.ProfileName ?? _lastProfileName;
        if (name is null)
            return Result<SchemaProfile?>.Success(null);

        var profile = await _profiles.LoadAsync(name);
        return profile.IsFailure ? Result<SchemaProfile?>.Failure(profile.Error) : Result<SchemaProfile?>.Success(profile.Value);
    }

    private Result<SyntheticPopulation> Finished(string id)
    {
        if (!_jobs.TryGetValue(id, out var state))
            return Result<SyntheticPopulation>.Failure(Error.Create("NOT_FOUND", $"No generation job has id '{id}'."));
        return state.Population is null
            ? Result<SyntheticPopulation>.Failure(Error.Create("NOT_READY", $"Job '{id}' is {state.Status.ToString().ToLowerInvariant()}; it has no population yet."))
            : Result<SyntheticPopulation>.Success(state.Population);
    }

    private static void WriteCsv(SyntheticPopulation population, Dictionary<string, string> files)
    {
        static string Row(params object?[] values) => string.Join(",", values.Select(v =>
        {
            var text = v switch
            {
                DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime t => t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => v?.ToString() ?? string.Empty,
            };
            return text.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        })) + "\n";

        var patients = new StringBuilder(Row("id", "mrn", "first_name", "last_name", "sex", "birth_date", "race", "ethnicity", "street", "city", "state", "zip", "phone", "email"));
        var encounters = new StringBuilder(Row("id", "patient_id", "type", "start", "end"));
        var diagnoses = new StringBuilder(Row("id", "encounter_id", "patient_id", "code", "description", "recorded_on"));
        var labs = new StringBuilder(Row("id", "encounter_id", "patient_id", "loinc_code", "name", "value", "unit", "reference_low", "reference_high", "flag", "collected_at"));
        foreach (var p in population.Patients)
        {
            patients.Append(Row(p.Id, p.Mrn, p.FirstName, p.LastName, p.Sex, p.BirthDate, p.Race, p.Ethnicity, p.Contact.Street, p.Contact.City, p.Contact.State, p.Contact.Zip, p.Contact.Phone, p.Contact.Email));
            foreach (var e in p.Encounters)
            {
                encounters.Append(Row(e.Id, p.Id, e.Type, e.Start, e.End));
                foreach (var d in e.Diagnoses)
                    diagnoses.Append(Row(d.Id, e.Id, p.Id, d.Code, d.Description, d.RecordedOn));
                foreach (var l in e.LabResults)
                    labs.Append(Row(l.Id, e.Id, p.Id, l.LoincCode, l.Name, l.Value, l.Unit, l.ReferenceLow, l.ReferenceHigh, l.Flag, l.CollectedAt));
            }
        }

        files["patients.csv"] = patients.ToString();
        files["encounters.csv"] = encounters.ToString();
        files["diagnoses.csv"] = diagnoses.ToString();
        files["lab_results.csv"] = labs.ToString();
    }

    /// <summary>A job's changing state, written by its worker and read by status calls.</summary>
    private sealed class JobState(string id, PopulationOptions options, int seed, DateTime startedAt)
    {
        public string Id => id;
        public PopulationOptions Options => options;
        public int Seed => seed;
        public DateTime StartedAt => startedAt;
        public volatile int Generated;
        public volatile GenerationJobStatus Status = GenerationJobStatus.Running;
        public DateTime? CompletedAt;
        public string? Error;
        public int ValidationErrors;
        public SyntheticPopulation? Population;

        public GenerationJob Snapshot() => new()
        {
            Id = id,
            Status = Status,
            TotalCount = options.Count,
            GeneratedCount = Generated,
            Seed = seed,
            StartedAt = startedAt,
            CompletedAt = CompletedAt,
            ErrorMessage = Error,
            ValidationErrorCount = ValidationErrors,
        };
    }
}
