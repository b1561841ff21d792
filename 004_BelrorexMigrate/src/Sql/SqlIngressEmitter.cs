using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Infrastructure.Sql;

namespace Belrorex.Migrate.Sql;

/// <summary>
/// Turns a bulk export directory into a dependency-ordered staging load script. The
/// pipeline is three sequential passes — index, classify, stream — rather than one
/// clever pass: the export contains references the file writer could not foresee, and
/// a script that inlines same-file resources while leaving earlier-file references
/// dangling is not dependency-safe for a single bulk transaction. The indexing pass is
/// the cost of referential integrity; it keeps only resource identities, so it stays
/// bounded independently of payload size.
/// </summary>
/// <remarks>
/// Every row carries the complete resource in its <c>payload</c> column. The structured
/// columns — id, the patient/encounter references, the update instant — are surfaces
/// extracted from that payload, not a summarised mapping of it, and the whole resource
/// is retrievable from every row.
/// </remarks>
public sealed class SqlIngressEmitter : ISqlIngressEmitter
{
    private const string IdColumn = "id";
    private const string PatientIdColumn = "patient_id";
    private const string EncounterIdColumn = "encounter_id";
    private const string LastUpdatedColumn = "last_updated";
    private const string PayloadColumn = "payload";

    private const string PatientResourceType = "Patient";
    private const string EncounterResourceType = "Encounter";

    private readonly ISqlScriptWriter _scriptWriter;
    private readonly ILogger<SqlIngressEmitter> _logger;
    private readonly SqlScriptPublication _publication;
    private readonly SqlExportAdmission _admission;
    private readonly FhirRelationalProjection _projection;

    /// <summary>
    /// Creates an emitter. Publication, admission and projection fall back to their default
    /// instances when not supplied.
    /// </summary>
    public SqlIngressEmitter(ISqlScriptWriter scriptWriter, ILogger<SqlIngressEmitter> logger,
        SqlScriptPublication? publication = null, SqlExportAdmission? admission = null,
        FhirRelationalProjection? projection = null)
    {
        _scriptWriter = scriptWriter ?? throw new ArgumentNullException(nameof(scriptWriter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _publication = publication ?? new SqlScriptPublication();
        _admission = admission ?? new SqlExportAdmission();
        _projection = projection ?? new FhirRelationalProjection();
    }

    /// <inheritdoc />
    /// <remarks>
    /// Filesystem malformations the three passes can surface (a source deleted between
    /// indexing and streaming, an unreadable directory) convert to <see cref="Result{T}"/>
    /// rather than escaping as a raw exception.
    /// </remarks>
    public async Task<Result<SqlIngressResult>> EmitAsync(SqlIngressRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            return await EmitCoreAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                              ArgumentException or NotSupportedException)
        {
            // Actionable text without exception internals or an indefinite retry instruction:
            // the documented responsibility is to inspect inputs and coordinate active writers.
            return Result<SqlIngressResult>.Failure(Error.Create(
                "SQL_INGRESS_SOURCE_IO",
                "Export inputs could not be read consistently; check their paths, permissions and active writers."));
        }
    }

    private async Task<Result<SqlIngressResult>> EmitCoreAsync(
        SqlIngressRequest request, CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        // The directory is checked before any lease or admission, so a missing path fails with its
        // own error code and never reaches the IO catch.
        if (string.IsNullOrWhiteSpace(request.ExportDirectory) || !Directory.Exists(request.ExportDirectory))
            return Result<SqlIngressResult>.Failure(Error.Create("SQL_INGRESS_SOURCE_MISSING", $"Export directory not found: {request.ExportDirectory}"));
        if (string.IsNullOrWhiteSpace(request.OutputPath))
            return Result<SqlIngressResult>.Failure(Error.Create("SQL_INGRESS_OUTPUT_MISSING", "An output script path is required."));

        // The existing lease is acquired before admission and disposed only when this method
        // returns, so it covers all three passes and the publication.
        var lease = _admission.AcquireExistingLease(request.ExportDirectory);
        if (lease.IsFailure)
            return Result<SqlIngressResult>.Failure(lease.Error!);
        await using var sourceLease = lease.Value;

        var admitted = await _admission.AdmitAsync(request.ExportDirectory, cancellationToken).ConfigureAwait(false);
        if (admitted.IsFailure)
            return Result<SqlIngressResult>.Failure(admitted.Error!);
        var sources = admitted.Value.Sources;

        var indexed = await IndexAsync(sources, cancellationToken).ConfigureAwait(false);
        if (indexed.IsFailure)
            return Result<SqlIngressResult>.Failure(indexed.Error!);

        // Verification happens after indexing so that a source changed while it was being read
        // fails here instead of producing a script from mixed content.
        var verified = await _admission.VerifyAsync(admitted.Value, cancellationToken).ConfigureAwait(false);
        if (verified.IsFailure)
            return Result<SqlIngressResult>.Failure(verified.Error!);

        var index = indexed.Value;
        var tables = BuildTables(sources, index, request.TablePrefix);
        // Counters are keyed by table name, case-insensitively, to match the lookups in
        // RowsForAsync and the summary loop; two FHIR types mapping to one table name would share
        // a single counter.
        var counters = new Dictionary<string, TableCounters>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
            counters.TryAdd(TableNameFor(source.FhirType, request.TablePrefix), new TableCounters(source.FhirType));

        var outputPath = request.OutputPath!;
        var options = new SqlScriptOptions
        {
            Dialect = request.Dialect,
            BatchSize = request.BatchSize,
            WrapInTransaction = request.WrapInTransaction,
            IncludeDdl = request.IncludeDdl,
            HeaderComments = HeaderFor(request, admitted.Value)
        };

        // Source paths are passed to the publication alongside the callback, and the callback's
        // failure result is returned as the publication result.
        var summary = await _publication.PublishAsync(outputPath,
            sources.Select(source => source.Path).ToArray(),
            async writer =>
            {
                var written = await _scriptWriter.WriteAsync(
                    writer,
                    tables,
                    (table, ct) => RowsForAsync(table, sources, index, request.TablePrefix, counters, ct),
                    options,
                    cancellationToken).ConfigureAwait(false);
                if (written.IsFailure)
                    return written;
                // Sources are verified a second time once the script is written, because the
                // streaming pass rereads every file and a change between the passes would
                // otherwise go unnoticed.
                var verifiedAfterWrite = await _admission.VerifyAsync(
                    admitted.Value,
                    cancellationToken).ConfigureAwait(false);
                return verifiedAfterWrite.IsFailure
                    ? Result<SqlScriptSummary>.Failure(verifiedAfterWrite.Error!)
                    : written;
            },
            cancellationToken).ConfigureAwait(false);
        if (summary.IsFailure)
            return Result<SqlIngressResult>.Failure(summary.Error!);

        var tableSummaries = new Dictionary<string, SqlTableSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var (tableName, rows) in summary.Value.RowsPerTable)
        {
            // Every table name the writer reports must have a counter; a name that came from
            // anywhere other than BuildTables would throw KeyNotFoundException here.
            var table = counters[tableName];
            tableSummaries[tableName] = new SqlTableSummary(
                table.FhirType,
                tableName,
                rows,
                table.UnreadableLines,
                table.DanglingPatientReferences,
                table.DanglingEncounterReferences);
        }

        timer.Stop();
        var result = new SqlIngressResult(
            Path.GetFullPath(outputPath),
            summary.Value.TableOrder,
            tableSummaries,
            timer.Elapsed);

        _logger.LogInformation(
            "Emitted {Rows} INSERT statements across {Tables} tables to {Path} ({Dangling} references nulled)",
            result.TotalRows, tableSummaries.Count, outputPath, result.TotalDanglingReferences);
        return Result<SqlIngressResult>.Success(result);
    }

    /// <summary>
    /// First pass: every resource id per type, read one line at a time. Memory is
    /// proportional to the number of distinct ids, never to payload bytes.
    /// </summary>
    private async Task<Result<ExportIndex>> IndexAsync(
        IReadOnlyList<SqlExportSource> sources, CancellationToken cancellationToken)
    {
        var idsByType = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var typesReferencingPatient = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var typesReferencingEncounter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in sources)
        {
            if (!idsByType.TryGetValue(source.FhirType, out var ids))
            {
                // Ids compare ordinally, so ids differing only in case count as distinct, whereas
                // type names are matched case-insensitively.
                ids = new HashSet<string>(StringComparer.Ordinal);
                idsByType.Add(source.FhirType, ids);
            }

            long count = 0;
            await foreach (var line in ReadUtf8LinesAsync(source.Path, cancellationToken).ConfigureAwait(false))
            {
                var row = _projection.FromNdjsonLine(line);
                // Projection runs before the blank check, so a blank line is still handed to the
                // parser; skipping it here means whitespace-only lines neither fail the index nor
                // count toward the declared total.
                if (string.IsNullOrWhiteSpace(line)) continue;

                // A row is only admissible if its identity matches the file it came from and
                // is a valid routing key. Without this the same id could land in one FHIR
                // type's file and be indexed under another, letting typed references resolve
                // across resource types and letting an invalid id reach the writer stage.
                // Both are corrupt exports that must be rejected before any SQL is written.
                if (row is null || row.ResourceType != source.FhirType ||
                    row.Id.Length < 1 || row.Id.Length > 64 ||
                    row.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.') ||
                    !ids.Add(row.Id))
                {
                    return Result<ExportIndex>.Failure(Error.Create(
                        "SQL_INGRESS_ROW_INVALID",
                        "Resource identity, type or JSON is invalid, or an id is duplicated within a resource type."));
                }
                count++;

                // A type is marked as referencing Patient or Encounter even when every one of its
                // references dangles, so the column can exist and hold only nulls.
                if (row.PatientId is not null) typesReferencingPatient.Add(source.FhirType);
                if (row.EncounterId is not null) typesReferencingEncounter.Add(source.FhirType);
            }

            // A declared count is compared with the indexed rows, blank lines excluded; a source
            // whose ExpectedCount is null is not count-checked at all.
            if (source.ExpectedCount is { } expected && expected != count)
            {
                return Result<ExportIndex>.Failure(Error.Create(
                    "SQL_INGRESS_COUNT_MISMATCH",
                    "A declared resource count differs from the file content."));
            }
        }

        return Result<ExportIndex>.Success(new ExportIndex(idsByType, typesReferencingPatient, typesReferencingEncounter));
    }

    /// <summary>
    /// A table carries a typed, nullable reference column for every reference kind its
    /// rows actually use, provided the referenced type is part of the export. Patient and
    /// Encounter are distinguished so that each column's foreign key points at exactly one
    /// table. Columns no row populates are omitted.
    /// </summary>
    private IReadOnlyList<SqlTableSpec> BuildTables(
        IReadOnlyList<SqlExportSource> sources, ExportIndex index, string? tablePrefix)
    {
        var patientFkAvailable = index.IdsByType.ContainsKey(PatientResourceType);
        var encounterFkAvailable = index.IdsByType.ContainsKey(EncounterResourceType);

        var tables = new List<SqlTableSpec>(sources.Count);
        // One table per FHIR type, even when several source files carry that type; the first
        // source's spelling of the type names the table.
        foreach (var source in sources.DistinctBy(s => s.FhirType))
        {
            var columns = new List<SqlColumnSpec>
            {
                new(IdColumn, SqlColumnType.Text, NotNull: true)
            };

            // A reference column exists only when the referenced type is exported and
            // this resource type's rows actually use that reference.
            if (patientFkAvailable && !source.FhirType.Equals(PatientResourceType, StringComparison.OrdinalIgnoreCase) &&
                index.TypesReferencingPatient.Contains(source.FhirType))
            {
                columns.Add(new(PatientIdColumn, SqlColumnType.Text, Nullable: true,
                    References: TableNameFor(PatientResourceType, tablePrefix), ReferencesColumn: IdColumn));
            }

            if (encounterFkAvailable && !source.FhirType.Equals(EncounterResourceType, StringComparison.OrdinalIgnoreCase) &&
                index.TypesReferencingEncounter.Contains(source.FhirType))
            {
                columns.Add(new(EncounterIdColumn, SqlColumnType.Text, Nullable: true,
                    References: TableNameFor(EncounterResourceType, tablePrefix), ReferencesColumn: IdColumn));
            }

            // last_updated and payload always come last, after the optional reference columns;
            // RowsForAsync appends values in that same order.
            columns.Add(new(LastUpdatedColumn, SqlColumnType.Timestamp, Nullable: true));
            columns.Add(new(PayloadColumn, SqlColumnType.Json));

            tables.Add(new SqlTableSpec(TableNameFor(source.FhirType, tablePrefix), columns));
        }

        return tables;
    }

    /// <summary>
    /// Streams rows for one table, enforcing the dangling-reference policy: a broken
    /// cross-resource reference becomes NULL and is counted. Unparseable non-blank lines
    /// are counted and skipped.
    /// </summary>
    private async IAsyncEnumerable<SqlInsertRow> RowsForAsync(
        SqlTableSpec table,
        IReadOnlyList<SqlExportSource> sources,
        ExportIndex index,
        string? tablePrefix,
        IReadOnlyDictionary<string, TableCounters> counters,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Only this type's files are read.
        var typeSources = sources.Where(candidate => TableNameFor(candidate.FhirType, tablePrefix)
            .Equals(table.Name, StringComparison.OrdinalIgnoreCase));
        var counter = counters[table.Name];
        var hasPatientFk = table.Columns.Any(column => column.Name == PatientIdColumn);
        var hasEncounterFk = table.Columns.Any(column => column.Name == EncounterIdColumn);
        var knownPatients = index.IdsFor(PatientResourceType);
        var knownEncounters = index.IdsFor(EncounterResourceType);

        foreach (var source in typeSources)
        {
            await foreach (var line in ReadUtf8LinesAsync(source.Path, cancellationToken).ConfigureAwait(false))
            {
                var row = _projection.FromNdjsonLine(line);
                // In the index pass a null projection of a non-blank line already failed the whole
                // run, so this branch only counts what became unreadable after indexing; blank
                // lines are skipped without being counted.
                if (row is null)
                {
                    if (!string.IsNullOrWhiteSpace(line)) counter.UnreadableLines++;
                    continue;
                }

                // Identity and type checks are not repeated here; they rely on the index pass
                // having rejected the export before any row is streamed.
                var values = new List<object?> { row.Id };
                // A reference resolves only when its id was indexed under the referenced type;
                // with no Patient or Encounter source, IdsFor returns the empty set and every such
                // reference resolves to null.
                var resolvedPatient = Resolve(row.PatientId, knownPatients);
                var resolvedEncounter = Resolve(row.EncounterId, knownEncounters);

                // Dangling references are counted even when the table has no column for them, for
                // example a Patient row pointing at an Encounter that was never exported.
                if (row.PatientId is not null && resolvedPatient is null)
                    counter.DanglingPatientReferences++;
                if (row.EncounterId is not null && resolvedEncounter is null)
                    counter.DanglingEncounterReferences++;

                // Column order is fixed at construction (NOT NULL id, the optional
                // reference columns, last_updated, payload); the values must follow it.
                if (hasPatientFk) values.Add(resolvedPatient);
                if (hasEncounterFk) values.Add(resolvedEncounter);
                // The timestamp is normalised to UTC before it is written, so an offset in the
                // source cannot shift the stored instant.
                values.Add(row.LastUpdated?.UtcDateTime);
                values.Add(row.Payload);

                yield return new SqlInsertRow(values);
            }
        }
    }

    private static string? Resolve(string? id, IReadOnlySet<string> known)
        => id is not null && known.Contains(id) ? id : null;

    private sealed record ExportIndex(
        IReadOnlyDictionary<string, HashSet<string>> IdsByType,
        IReadOnlySet<string> TypesReferencingPatient,
        IReadOnlySet<string> TypesReferencingEncounter)
    {
        /// <summary>
        /// The shared empty set serves types the export does not contain; it is returned typed as
        /// read-only, so callers cannot add to it.
        /// </summary>
        private static readonly HashSet<string> None = new(StringComparer.Ordinal);

        public IReadOnlySet<string> IdsFor(string fhirType)
            => IdsByType.TryGetValue(fhirType, out var ids) ? ids : None;
    }

    private sealed class TableCounters(string fhirType)
    {
        public string FhirType { get; } = fhirType;
        public long UnreadableLines { get; set; }
        public long DanglingPatientReferences { get; set; }
        public long DanglingEncounterReferences { get; set; }
    }

    /// <summary>
    /// Lazily reads strict UTF-8 lines, one line at a time. Line endings and a leading
    /// UTF-8 BOM are stripped — a representation concern only; the text that reaches the
    /// JSON parser is the payload.
    /// </summary>
    private static async IAsyncEnumerable<string> ReadUtf8LinesAsync(
        string path,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The encoding throws on invalid UTF-8 instead of substituting characters, and the false
        // argument turns off BOM detection, so a leading BOM arrives as U+FEFF and is removed
        // below.
        using var reader = new StreamReader(path, new System.Text.UTF8Encoding(false, true), false);
        var first = true;
        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null) break;
            // A BOM is stripped only at the start of the first line; U+FEFF anywhere later is left
            // in the text for the parser.
            if (first && line.Length > 0 && line[0] == '\uFEFF') line = line[1..];
            first = false;
            yield return line;
        }
    }

    /// <summary>
    /// A null prefix acts as an empty one, so "Observation" with prefix "stg_" becomes "stg_"
    /// followed by the projection's table name.
    /// </summary>
    private string TableNameFor(string fhirType, string? tablePrefix)
        => (tablePrefix ?? string.Empty) + _projection.TableNameFor(fhirType);

    private static IReadOnlyList<string> HeaderFor(SqlIngressRequest request, SqlExportSnapshot snapshot)
    {
        var lines = new List<string>
        {
            "Generated by Belrorex Migrate — FK-ordered staging load",
            $"Source manifest SHA-256: {snapshot.ManifestDigest}"
        };
        lines.AddRange(snapshot.Sources.Select(source => $"Source {source.FhirType} SHA-256: {source.Digest}"));
        lines.Add($"Dialect: {request.Dialect}");
        lines.Add("Rows carry the full FHIR resource in the payload column; the id, reference,");
        lines.Add("and timestamp columns are projections of it, not a re-mapping of the source.");
        return lines.AsReadOnly();
    }
}
