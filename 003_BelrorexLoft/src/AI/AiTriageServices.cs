/*
 * Declares the contracts for AI-assisted triage. Pattern analysis and upgrade detection work
 * synchronously over a list of timestamped errors. Triage, failure-pattern analysis and summaries
 * are asynchronous and return Result-wrapped values. An AI provider serves analysis either whole
 * or as a stream of chunks. A suggester maps validation issues to transformation suggestions.
 */
using Belrorex.Core;
using Belrorex.Core.Domain.Intelligence;
using Belrorex.Core.Domain.Validation;
namespace Belrorex.Loft.AI;
public interface IPatternAnalyzer{PatternAnalysis Analyze(IReadOnlyList<TimestampedError> errorHistory);}
public interface IUpgradeDetector{UpgradeDetectionResult Detect(IReadOnlyList<TimestampedError> errorHistory,UpgradeDetectionConfig? config=null);}
/// <summary>
/// Each operation reports its outcome through a Result wrapper instead of a bare value, and accepts
/// a cancellation token that defaults to none.
/// </summary>
public interface ILoftAiTriageService{Task<Result<TriageResult>> TriageMessageAsync(TriageRequest request,CancellationToken cancellationToken=default);Task<Result<PatternAnalysis>> AnalyzeFailurePatternsAsync(PatternAnalysisRequest request,CancellationToken cancellationToken=default);Task<Result<string>> GenerateSummaryAsync(SummaryRequest request,CancellationToken cancellationToken=default);}
/// <summary>
/// Each kind of analysis comes in two forms: one awaited Result, or an IAsyncEnumerable of chunks.
/// Both forms exist for prompt-plus-context input and for AnalysisRequest input.
/// </summary>
public interface ILoftAiProvider{Task<Result<AnalysisResult>> AnalyzeForTriageAsync(string prompt,string context,CancellationToken cancellationToken=default);IAsyncEnumerable<AiStreamChunk> AnalyzeForTriageStreamAsync(string prompt,string context,CancellationToken cancellationToken=default);Task<Result<AnalysisResult>> AnalyzeAsync(AnalysisRequest request,CancellationToken cancellationToken=default);IAsyncEnumerable<AiStreamChunk> AnalyzeStreamAsync(AnalysisRequest request,CancellationToken cancellationToken=default);Task<bool> IsAvailableAsync(CancellationToken cancellationToken=default);TokenUsageRecord LastUsage{get;}}
public interface ITransformationSuggester{Task<IReadOnlyList<TransformationSuggestion>> SuggestTransformationsAsync(IReadOnlyList<ValidationIssue> issues,CancellationToken cancellationToken=default);}
