using Belrorex.Core;
using Belrorex.Core.Application.Services.Intelligence.Artifacts;

namespace Belrorex.Migrate.Analysis;

/// <summary>The migration analyst's six tools, each answering with a typed, verifiable tool result.</summary>
public interface IMigrateAnalystService
{
    /// <summary>Read-only assessment of a source's views and sampled rows.</summary>
    Task<Result<LumenToolResult>> AssessAsync(MigrateAssessmentRequest request, CancellationToken cancellationToken);

    /// <summary>Drafts a validation-first mapping plan for the selected resources.</summary>
    Task<Result<LumenToolResult>> DraftMappingPlanAsync(MigrateMappingPlanRequest request, CancellationToken cancellationToken);

    /// <summary>Converts a bounded sample to FHIR as a preview.</summary>
    Task<Result<LumenToolResult>> ConvertSampleAsync(MigrateSampleConversionRequest request, CancellationToken cancellationToken);

    /// <summary>Explains the failures an export recorded.</summary>
    Task<Result<LumenToolResult>> ExplainExceptionsAsync(MigrateExceptionExplanationRequest request, CancellationToken cancellationToken);

    /// <summary>Analyses an export's reconciliation report.</summary>
    Task<Result<LumenToolResult>> AnalyzeReconciliationAsync(MigrateReconciliationAnalysisRequest request, CancellationToken cancellationToken);

    /// <summary>Drafts cutover-readiness notes from an export's artifacts.</summary>
    Task<Result<LumenToolResult>> AssessCutoverReadinessAsync(MigrateCutoverReadinessRequest request, CancellationToken cancellationToken);
}
