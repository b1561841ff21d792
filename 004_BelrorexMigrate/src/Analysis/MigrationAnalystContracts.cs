using System.Collections.Generic;

namespace Belrorex.Migrate.Analysis;

/// <summary>
/// Identifies the source and resources for read-only migration assessment.
/// </summary>
/// <param name="Source">Tabular source folder, relational database, or URI-like locator resolved by an adapter.</param>
/// <param name="Resources">Source resource names to sample. Empty means the source adapter decides.</param>
/// <param name="RowsPerResource">Maximum rows to consider for each selected resource.</param>
/// <param name="SourceAdapter">Optional adapter id, such as csv or directory; null means detect.</param>
public sealed record MigrateAssessmentRequest(
    string Source,
    IReadOnlyList<string> Resources,
    int RowsPerResource = 25,
    string? SourceAdapter = null);

/// <summary>States whether Belrorex Migrate has the services needed to bind analyst sessions to a workspace.</summary>
/// <param name="SourceBound">True when a source adapter, context factory, conversion runner, and verifier are registered.</param>
/// <param name="OutputBound">True when an output adapter can save converted FHIR bundles.</param>
/// <param name="ResourceCount">Number of generated FHIR resources represented in the workspace.</param>
/// <param name="SourceAdapter">Detected source adapter id, such as csv, sql, or directory; null means none.</param>
public sealed record MigrateAnalystContextStatus(
    bool SourceBound,
    bool OutputBound,
    int ResourceCount,
    string? SourceAdapter);

/// <summary>Identifies selected source resources for a validation-first mapping plan.</summary>
/// <param name="Resources">Source resources or tables to inspect; empty asks the adapter to discover them.</param>
/// <param name="SourceAdapter">Optional source adapter id; null means detect.</param>
public sealed record MigrateMappingPlanRequest(
    IReadOnlyList<string> Resources,
    string? SourceAdapter = null);

/// <summary>Identifies the bounded source sample for preview-only FHIR conversion grounding.</summary>
/// <param name="Source">Tabular source folder, relational database, or URI-like locator resolved by an adapter.</param>
/// <param name="Resources">Source resources or tables; empty asks the adapter to discover them.</param>
/// <param name="MaximumResources">Maximum resource/table count to convert in one sampling request.</param>
/// <param name="SourceAdapter">Optional source adapter id; null means detect.</param>
public sealed record MigrateSampleConversionRequest(
    string Source,
    IReadOnlyList<string> Resources,
    int MaximumResources = 10,
    string? SourceAdapter = null);

/// <summary>Identifies reconciliation artifacts already emitted by the deterministic engine.</summary>
/// <param name="OutputDirectory">Migration workspace directory containing bundles and reconciliation JSON.</param>
public sealed record MigrateReconciliationAnalysisRequest(string OutputDirectory);

/// <summary>Identifies migration exception artifacts already emitted by the deterministic engine.</summary>
/// <param name="OutputDirectory">Migration workspace directory containing reconciliation JSON and optional triage.</param>
public sealed record MigrateExceptionExplanationRequest(string OutputDirectory);

/// <summary>Identifies migration artifacts used to draft subsystem cutover readiness notes.</summary>
/// <param name="OutputDirectory">Migration workspace directory containing bundles, reconciliation, and exceptions.</param>
public sealed record MigrateCutoverReadinessRequest(string OutputDirectory);
