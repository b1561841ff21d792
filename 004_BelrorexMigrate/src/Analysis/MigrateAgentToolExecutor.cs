using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Agent.Runs;
using Belrorex.Core.Application.Services.Intelligence.Artifacts;
using Belrorex.Core.Infrastructure.Intelligence.Artifacts;

namespace Belrorex.Migrate.Analysis;

/// <summary>
/// Migrate's registered Belrorex Lumen tool executor.
///
/// <para>This is the place where Migrate maps an LLM-proposed tool call into
/// governed work. This executor is in-process code that decides whether, and
/// against which inputs, a call is allowed to run.</para>
///
/// <para>Only a closed set of known tools is accepted, and failures are
/// returned as governed errors rather than thrown exceptions.</para>
/// </summary>
public sealed class MigrateAgentToolExecutor : IAgentToolExecutor
{
    // Default resource list for a tool call when neither the tool arguments
    // nor the session context name any resources.
    private static readonly string[] DefaultResources =
    [
        "Patient",
        "Encounter",
        "Observation",
        "Condition",
        "MedicationRequest",
        "Procedure",
    ];

    private readonly IMigrateAnalystService _analyst;
    private readonly MigrateAnalystContextStore _context;
    private readonly ILumenArtifactStore _artifacts;
    private readonly LumenToolResultJsonCodec _codec;
    private readonly ILogger<MigrateAgentToolExecutor> _logger;

    /// <summary>
    /// Creates the executor. All dependencies are required so a host that
    /// forgets to wire one fails at startup instead of at first tool use.
    /// </summary>
    public MigrateAgentToolExecutor(
        IMigrateAnalystService analyst,
        MigrateAnalystContextStore context,
        ILumenArtifactStore artifacts,
        LumenToolResultJsonCodec codec,
        ILogger<MigrateAgentToolExecutor> logger)
    {
        _analyst = analyst ?? throw new ArgumentNullException(nameof(analyst));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The product this executor serves.
    /// </summary>
    public AgentProduct Product => AgentProduct.Migrate;

    /// <inheritdoc />
    /// <remarks>
    /// Arguments are parsed before dispatch; failures are sanitized into a
    /// compact error so the agent loop receives governed output it can surface
    /// rather than an exception. Cancellation is still propagated.
    /// </remarks>
    public async Task<Result<string>> ExecuteAsync(ToolTurn call, CancellationToken cancellationToken = default)
    {
        // A null call or a blank tool name fails before argument parsing, so the error message
        // never has to interpolate a missing name.
        if (call is null || string.IsNullOrWhiteSpace(call.ToolName))
        {
            return Result<string>.Failure("No tool name was provided for the tool call.");
        }

        // Only JSON syntax errors become a governed failure here; any other exception from parsing
        // propagates to the caller because it is outside the try below.
        JsonElement args;
        try
        {
            args = AgentToolArgs.Parse(call.ArgumentsJson);
        }
        catch (JsonException ex)
        {
            return Result<string>.Failure(
                $"Tool '{call.ToolName}' received malformed JSON arguments: {ex.Message}");
        }

        try
        {
            // One snapshot serves the whole call, so a concurrent Bind or Clear cannot change the
            // source, resources or adapter partway through a tool. With no bound context, paths
            // fall back to an empty string and are left for the analyst to reject.
            var context = _context.Snapshot();
            var result = call.ToolName switch
            {
                "migrate_assess_source" => await _analyst.AssessAsync(
                    new MigrateAssessmentRequest(
                        context?.Source ?? string.Empty,
                        ReadResources(args, context),
                        AgentToolArgs.GetInt(args, "rowsPerResource") ?? 25,
                        ReadAdapter(args, context)),
                    cancellationToken).ConfigureAwait(false),

                "migrate_draft_mapping" => await _analyst.DraftMappingPlanAsync(
                    new MigrateMappingPlanRequest(ReadResources(args, context), ReadAdapter(args, context)),
                    cancellationToken).ConfigureAwait(false),

                "migrate_convert_sample" => await _analyst.ConvertSampleAsync(
                    new MigrateSampleConversionRequest(
                        context?.Source ?? string.Empty,
                        ReadResources(args, context),
                        AgentToolArgs.GetInt(args, "maximumResources") ?? 10,
                        ReadAdapter(args, context)),
                    cancellationToken).ConfigureAwait(false),

                "migrate_explain_exceptions" => await _analyst.ExplainExceptionsAsync(
                    new MigrateExceptionExplanationRequest(context?.OutputDirectory ?? string.Empty),
                    cancellationToken).ConfigureAwait(false),

                "migrate_analyze_reconciliation" => await _analyst.AnalyzeReconciliationAsync(
                    new MigrateReconciliationAnalysisRequest(context?.OutputDirectory ?? string.Empty),
                    cancellationToken).ConfigureAwait(false),

                "migrate_cutover_readiness" => await _analyst.AssessCutoverReadinessAsync(
                    new MigrateCutoverReadinessRequest(context?.OutputDirectory ?? string.Empty),
                    cancellationToken).ConfigureAwait(false),

                _ => Result<LumenToolResult>.Failure(
                    $"Unknown tool '{call.ToolName}'. Available Migrate tools: migrate_assess_source, migrate_draft_mapping, migrate_convert_sample, migrate_explain_exceptions, migrate_analyze_reconciliation, migrate_cutover_readiness."),
            };

            // Analyst failures pass through with their own message; only exceptions are collapsed
            // into the generic error below.
            if (result.IsFailure)
            {
                return Result<string>.Failure(result.Error);
            }

            return _codec.Serialize(result.Value);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than swallowed by the general catch, so the caller's
            // token still stops the agent loop.
            throw;
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log; the returned error names just the tool,
            // so internal messages and paths do not reach the model.
            _logger.LogWarning(ex, "Migrate agent tool {Tool} threw during execution", call.ToolName);
            return Result<string>.Failure(
                $"Tool '{call.ToolName}' failed without changing migration state.");
        }
    }

    /// <summary>
    /// Integrity-verifies every artifact a successful turn produced by
    /// re-reading it through the local store.
    /// </summary>
    /// <remarks>
    /// Only the mapping, sample-conversion and cutover-readiness tools produce
    /// artifacts; other tools yield no receipt.
    /// </remarks>
    public async Task<AgentToolVerificationReceipt?> VerifyArtifactAsync(
        ToolTurn executedCall,
        string? validationMode = null,
        CancellationToken cancellationToken = default)
    {
        // Only these three tools are verified; every other tool, and a null call, gets no receipt
        // at all rather than a failed one.
        if (executedCall is null || executedCall.ToolName is not (
            "migrate_draft_mapping" or
            "migrate_convert_sample" or
            "migrate_cutover_readiness"))
        {
            return null;
        }

        // A null stored result is decoded as an empty string, which fails decoding and yields a
        // Missing receipt instead of throwing.
        var parsed = _codec.Deserialize(executedCall.Result ?? string.Empty);
        if (parsed.IsFailure)
        {
            return Missing(executedCall.ToolName, "The typed result could not be decoded for verification.");
        }

        // A result whose own verification did not pass is reported as Failed without reading any
        // artifacts.
        if (parsed.Value.Verification.Status != LumenVerificationStatus.Passed)
        {
            return new AgentToolVerificationReceipt
            {
                Status = LumenRunVerificationStatus.Failed,
                Operation = executedCall.ToolName,
                Summary = parsed.Value.Verification.Summary ?? "Deterministic verification did not pass.",
            };
        }

        // Every referenced artifact must read back; the first unreadable one makes the whole
        // receipt Missing. An empty artifact list passes.
        foreach (var reference in parsed.Value.Artifacts)
        {
            var stored = await _artifacts.ReadAsync(reference.ArtifactId, cancellationToken).ConfigureAwait(false);
            if (stored.IsFailure)
            {
                return Missing(executedCall.ToolName, "The local artifact could not be integrity-verified after creation.");
            }
        }

        return new AgentToolVerificationReceipt
        {
            Status = LumenRunVerificationStatus.Passed,
            Operation = executedCall.ToolName,
            Summary = parsed.Value.Verification.Summary ?? "The local artifact passed deterministic verification.",
        };
    }

    private static AgentToolVerificationReceipt Missing(string operation, string summary) => new()
    {
        Status = LumenRunVerificationStatus.Missing,
        Operation = operation,
        Summary = summary,
    };

    /// <summary>
    /// Precedence is tool argument, then session context, then the fixed adapter name.
    /// </summary>
    private static string ReadAdapter(JsonElement args, MigrateAnalystContext? context) =>
        AgentToolArgs.GetString(args, "sourceAdapter") ?? context?.SourceAdapter ?? "centricity";

    /// <summary>
    /// Resolves the resource list for a tool call: explicit tool arguments win,
    /// then the session context, then the default list.
    /// </summary>
    private static IReadOnlyList<string> ReadResources(JsonElement args, MigrateAnalystContext? context)
    {
        if (args.ValueKind == JsonValueKind.Object &&
            args.TryGetProperty("resources", out var resources) &&
            resources.ValueKind == JsonValueKind.Array)
        {
            // Non-string and blank entries are dropped and duplicates are removed ignoring case,
            // so ["Patient", "patient", 3, ""] becomes ["Patient"]; the first spelling seen is
            // kept.
            var supplied = resources.EnumerateArray()
                .Where(static value => value.ValueKind == JsonValueKind.String)
                .Select(static value => value.GetString())
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .Select(static value => value!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // An array that filters down to nothing falls through to the context and default lists
            // instead of yielding an empty request.
            if (supplied.Length > 0)
            {
                return supplied;
            }
        }

        // An empty context list counts as unset, so the default list is used.
        return context?.Resources is { Count: > 0 }
            ? context.Resources
            : DefaultResources;
    }
}
