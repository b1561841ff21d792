using Belrorex.Core.Infrastructure.Sql;

namespace Belrorex.Migrate.Sql;

/// <summary>Inputs for one direct SQL ingress build.</summary>
public sealed record SqlIngressRequest(
    string ExportDirectory,
    string OutputPath,
    SqlDialect Dialect = default,
    int BatchSize = 1000,
    bool WrapInTransaction = false,
    bool IncludeDdl = false,
    string TablePrefix = "");

/// <summary>Aggregate reconciliation for one resource type loaded by the script.</summary>
public sealed record SqlTableSummary(
    string FhirType,
    string TableName,
    long Rows,
    long UnreadableLines,
    long DanglingPatientReferences,
    long DanglingEncounterReferences);

/// <summary>Completed SQL script plus reconciliation against the source export.</summary>
public sealed record SqlIngressResult(
    string ScriptPath,
    IReadOnlyList<string> TableOrder,
    IReadOnlyDictionary<string, SqlTableSummary> PerTable,
    TimeSpan Elapsed)
{
    /// <summary>Total rows declared across every table.</summary>
    public long TotalRows => PerTable.Values.Sum(summary => summary.Rows);

    /// <summary>
    /// Total foreign-key candidates that point outside the export.
    /// </summary>
    public long TotalDanglingReferences => PerTable.Values.Sum(summary =>
        summary.DanglingPatientReferences + summary.DanglingEncounterReferences);
}
