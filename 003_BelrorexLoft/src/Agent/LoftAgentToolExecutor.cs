/*
 * Runs the Loft agent's named tools. Each tool reads its JSON arguments, calls one typed domain
 * service, and returns either a plain-text report capped in length or a codec-serialized typed
 * result. ExecuteAsync checks the tool name, parses the arguments once and dispatches on the name,
 * turning thrown exceptions other than cancellation into failure results. VerifyArtifactAsync runs
 * after a call has executed. It only handles the two tools whose output the codec serialized,
 * decoding the stored result string and checking every referenced artifact in the artifact store.
 * Shared static helpers turn loose argument strings into windows, severity ranks and enum values,
 * and describe windows back as short text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Agent.Runs;
using Belrorex.Core.Application.Services.Intelligence.Artifacts;
using Belrorex.Core.Domain.Validation;
using Belrorex.Core.Infrastructure.Intelligence.Artifacts;
using Belrorex.Loft.AI;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Correlation;
using Belrorex.Loft.Evidence;
using Belrorex.Loft.Intelligence;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Agent;

/// <summary>
/// Executes Loft operational tools over their typed domain services — NEVER over agent-authored
/// SQL or HTTP paths.
/// </summary>
public sealed class LoftAgentToolExecutor : IAgentToolExecutor
{
    /// <summary>
    /// Upper bound for the text reports, applied through AgentToolArgs.Truncate. The evidence-pack
    /// and remediation results are codec JSON and skip this cap.
    /// </summary>
    private const int MaxResultChars = 6000;

    // Bounded default windows, per tool family.
    private static readonly TimeSpan DefaultTriageWindow = TimeSpan.FromHours(24);
    /// <summary>
    /// Pattern and investigation tools look back seven days by default, while triage looks back 24
    /// hours. ParseWindow falls back to these whenever "since" is missing or unreadable.
    /// </summary>
    private static readonly TimeSpan DefaultPatternWindow = TimeSpan.FromDays(7);
    private static readonly TimeSpan DefaultInvestigationWindow = TimeSpan.FromDays(7);
    
    /// <summary>
    /// The service fields are set once in the constructor and never reassigned; the executor holds
    /// no other state between calls.
    /// </summary>
    private readonly ILoftMetricsStore _metrics;
    private readonly ILoftAiTriageService _triage;
    private readonly ISemanticReviewToolHandler _semanticReview;
    private readonly ILoftFindingClusterer _clusterer;
    private readonly ILoftBaselineDriftService _baselineDrift;
    private readonly ICorrelationEngine _correlation;
    private readonly ILoftEvidencePackAssembler _evidencePack;
    private readonly ILoftRemediationDraftService _remediationDraft;
    private readonly ILumenArtifactStore _artifacts;
    /// <summary>
    /// The same codec writes typed results in the evidence-pack and remediation tools and reads
    /// them back in VerifyArtifactAsync, so both sides share one format.
    /// </summary>
    private readonly LumenToolResultJsonCodec _codec;
    private readonly ILogger<LoftAgentToolExecutor> _logger;

    /// <summary>
    /// Only stores the injected services; no call or check happens at construction time.
    /// </summary>
    public LoftAgentToolExecutor(ILoftMetricsStore metrics, ILoftAiTriageService triage,
        ISemanticReviewToolHandler semanticReview, ILoftFindingClusterer clusterer,
        ILoftBaselineDriftService baselineDrift, ICorrelationEngine correlation,
        ILoftEvidencePackAssembler evidencePack, ILoftRemediationDraftService remediationDraft,
        ILumenArtifactStore artifacts, LumenToolResultJsonCodec codec, ILogger<LoftAgentToolExecutor> logger)
    { _metrics = metrics; _triage = triage; _semanticReview = semanticReview; _clusterer = clusterer;
        _baselineDrift = baselineDrift; _correlation = correlation; _evidencePack = evidencePack;
        _remediationDraft = remediationDraft; _artifacts = artifacts; _codec = codec; _logger = logger; }

    /// <summary>
    /// Marks this executor as the one serving the Loft product.
    /// </summary>
    public AgentProduct Product => AgentProduct.Loft;

    public async Task<Result<string>> ExecuteAsync(ToolTurn call, CancellationToken cancellationToken = default)
    {
        // A null call or a blank tool name fails before any argument parsing, so the messages
        // below can safely use call.ToolName.
        if (call is null || string.IsNullOrWhiteSpace(call.ToolName))
            return Result<string>.Failure("No tool name was provided for the tool call.");

        JsonElement args;
        // Arguments are parsed once into a JsonElement and shared by whichever handler runs. A
        // JsonException becomes a failure result naming the tool rather than escaping to the
        // caller.
        try { args = AgentToolArgs.Parse(call.ArgumentsJson); }
        catch (JsonException ex) { return Result<string>.Failure($"Tool '{call.ToolName}' received malformed JSON arguments: {ex.Message}"); }

        try
        {
            // Tool names match exactly and are case-sensitive. Any name not listed falls to the
            // default arm, which returns a failure listing all eight accepted names.
            return call.ToolName switch
            {
                "loft_triage" => await ExecuteTriageAsync(args),
                "loft_patterns" => await ExecutePatternsAsync(args, cancellationToken),
                "loft_cluster_findings" => await ExecuteClusterFindingsAsync(args, cancellationToken),
                "loft_baseline_drift" => await ExecuteBaselineDriftAsync(args, cancellationToken),
                "loft_trace" => await ExecuteTraceAsync(args, cancellationToken),
                "loft_evidence_pack" => await ExecuteEvidencePackAsync(args, cancellationToken),
                "loft_remediation_draft" => await ExecuteRemediationDraftAsync(args, cancellationToken),
                // Owned by the shared core component (no parallel review surface).
                "semantic_review" => await _semanticReview.ExecuteAsync(args, cancellationToken),
                _ => Result<string>.Failure(
                    $"Unknown tool '{call.ToolName}'. Available Loft tools: loft_triage, loft_patterns, "
                    + "loft_cluster_findings, loft_baseline_drift, loft_trace, loft_evidence_pack, "
                    + "loft_remediation_draft, semantic_review."),
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // This clause comes after the OperationCanceledException clause, so cancellation is
            // rethrown to the caller while any other exception is logged and reported as a failure
            // result.
            _logger.LogWarning(ex, "Loft agent tool {Tool} threw during execution", call.ToolName);
            return Result<string>.Failure($"Tool '{call.ToolName}' failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Produces a receipt only for loft_evidence_pack and loft_remediation_draft and returns null
    /// for every other tool. Decode failure or an unreadable artifact gives Missing, a non-passing
    /// verification gives Failed, and otherwise the receipt is Verified.
    /// </summary>
    public async Task<AgentToolVerificationReceipt?> VerifyArtifactAsync(
        ToolTurn executedCall, string? validationMode = null, CancellationToken cancellationToken = default)
    {
        if (executedCall is null || executedCall.ToolName is not ("loft_evidence_pack" or "loft_remediation_draft"))
            return null;

        // A null stored result is decoded as an empty string instead of being passed to the codec
        // as null.
        Result<LumenToolResult> parsed = _codec.Deserialize(executedCall.Result ?? string.Empty);
        if (parsed.IsFailure)
            return Missing(executedCall.ToolName, "The typed result could not be decoded for verification.");
        // Any status other than Passed yields Failed without reading artifacts. The summary from
        // the result is used when present.
        if (parsed.Value.Verification.Status != LumenVerificationStatus.Passed)
        {
            return new AgentToolVerificationReceipt
            {
                Status = LumenRunVerificationStatus.Failed,
                Operation = executedCall.ToolName,
                Summary = parsed.Value.Verification.Summary ?? "Deterministic verification did not pass.",
            };
        }
        // Each referenced artifact must be readable (integrity-verified) from the local store.
        foreach (var reference in parsed.Value.Artifacts)
        {
            // Reads stop at the first failure. A result with an empty artifact list passes this
            // loop and is reported Verified.
            var stored = await _artifacts.ReadAsync(reference.ArtifactId, cancellationToken).ConfigureAwait(false);
            if (stored.IsFailure)
                return Missing(executedCall.ToolName, "The local artifact could not be integrity-verified after creation.");
        }
        return new AgentToolVerificationReceipt
        {
            Status = LumenRunVerificationStatus.Verified,
            Operation = executedCall.ToolName,
            Summary = parsed.Value.Verification.Summary ?? "The local artifact passed deterministic verification.",
        };
    }

    /// <summary>
    /// Shared builder for the Missing receipts above, so the decode and artifact-read paths report
    /// the same status shape.
    /// </summary>
    private static AgentToolVerificationReceipt Missing(string operation, string summary) => new()
    {
        Status = LumenRunVerificationStatus.Missing,
        Operation = operation,
        Summary = summary,
    };

    // ---------------- loft_triage ----------------

    private async Task<Result<string>> ExecuteTriageAsync(JsonElement args)
    {
        // For example "since": "90m" gives a 90-minute window, and a missing value gives 24 hours.
        var window = ParseWindow(AgentToolArgs.GetString(args, "since"), DefaultTriageWindow);
        // A missing severity ranks 0, so every alert passes the filter. "warning" ranks 2 and
        // keeps both warnings and errors.
        var minRank = SeverityRank(AgentToolArgs.GetString(args, "severity"));
        var path = AgentToolArgs.GetString(args, "path");
        // Defaults to 20 and is clamped to 1–100; a request of 500 yields 100 and 0 yields 1.
        var limit = Math.Clamp(AgentToolArgs.GetInt(args, "limit") ?? 20, 1, 100);

        var alerts = await _metrics.GetRecentAlertsAsync(window, null);
        // Alerts with an unrecognized severity rank 0, so any severity filter drops them. The
        // queue lists the most severe alerts first and, within the same rank, the newest first.
        var queue = alerts.Where(a => SeverityRank(a.Severity) >= minRank)
            .Where(a => MatchesPath(a.FilePath, path))
            .OrderByDescending(a => SeverityRank(a.Severity))
            .ThenByDescending(a => a.Timestamp)
            .Take(limit)
            .ToList();

        // The scope text checks only for null, while MatchesPath also treats a blank path as
        // matching everything.
        var scope = path is null ? "all monitored interfaces" : $"'{path}'";
        // An empty queue is a success with a "nothing needs review" message, not a failure.
        if (queue.Count == 0)
            return Result<string>.Success($"No flagged messages on {scope} in the last {DescribeWindow(window)}. Nothing needs review.");

        var sb = new StringBuilder();
        sb.Append($"Triage queue for {scope} (last {DescribeWindow(window)}, ranked by severity): {queue.Count} message(s)\n");
        foreach (var alert in queue)
        {
            // The "u" format with the invariant culture gives a sortable universal timestamp that
            // does not depend on the server locale.
            sb.Append($"- [{alert.Severity}] {alert.Timestamp.ToString("u", CultureInfo.InvariantCulture)} {alert.MessageType ?? "message"}");
            if (!string.IsNullOrWhiteSpace(alert.SendingApplication)) sb.Append($" from {alert.SendingApplication}");
            sb.Append($" — {alert.Summary} ({alert.ErrorCount} error(s), {alert.WarningCount} warning(s))");
            if (!string.IsNullOrWhiteSpace(alert.FilePath)) sb.Append($" @ {alert.FilePath}");
            sb.Append('\n');
        }
        // The report is truncated to MaxResultChars, so a long queue may lose its final lines.
        return Result<string>.Success(AgentToolArgs.Truncate(sb.ToString(), MaxResultChars));
    }

    // ---------------- loft_patterns ----------------

    private async Task<Result<string>> ExecutePatternsAsync(JsonElement args, CancellationToken cancellationToken)
    {
        var window = ParseWindow(AgentToolArgs.GetString(args, "since"), DefaultPatternWindow);
        // Defaults to 3 and never drops below 1, so a 0 or a negative value still reports every
        // cluster.
        var minOccurrences = Math.Max(AgentToolArgs.GetInt(args, "minOccurrences") ?? 3, 1);
        var path = AgentToolArgs.GetString(args, "path");

        // Alerts already carry the parsed validation issues, so no re-parsing or persistence.
        var alerts = await _metrics.GetRecentAlertsAsync(window, null);
        // Each matching alert is mapped into the TimestampedError shape the triage service takes,
        // so no stored message content is read again.
        var failures = alerts.Where(a => MatchesPath(a.FilePath, path)).Select(ToTimestampedError).ToList();

        var scope = path is null ? "all monitored interfaces" : $"'{path}'";
        // With no failures the analysis service is never called.
        if (failures.Count == 0)
            return Result<string>.Success($"No failures on {scope} in the last {DescribeWindow(window)}; no recurring patterns to report.");

        var analysis = await _triage.AnalyzeFailurePatternsAsync(
            new PatternAnalysisRequest { InterfaceId = path, ErrorHistory = failures }, cancellationToken);
        // A failed analysis passes its error message straight through as this tool's failure.
        if (analysis.IsFailure) return Result<string>.Failure(analysis.Error.Message);

        var result = analysis.Value;
        // Only the cluster list is filtered by minOccurrences. TrendDirection and SampleSize in
        // the header still describe all analyzed failures.
        var clusters = result.FailureClusters.Where(c => c.Count >= minOccurrences).ToList();

        var sb = new StringBuilder();
        sb.Append($"Failure patterns for {scope} (last {DescribeWindow(window)}, grouped by message type + sender, "
                  + $"trend {result.TrendDirection}, {result.SampleSize} failure(s) analyzed):\n");
        if (clusters.Count == 0)
        {
            sb.Append($"No pattern recurred at least {minOccurrences} time(s); the failures look like one-off noise.");
            return Result<string>.Success(AgentToolArgs.Truncate(sb.ToString(), MaxResultChars));
        }
        foreach (var cluster in clusters)
        {
            // Field is printed as the type label and ErrorType after "from". This follows
            // ToTimestampedError, which puts the message type in Location and the sending
            // application in RuleId.
            var label = string.IsNullOrWhiteSpace(cluster.Field) ? "(unspecified type)" : cluster.Field;
            sb.Append($"- {label}");
            if (!string.IsNullOrWhiteSpace(cluster.ErrorType)) sb.Append($" from {cluster.ErrorType}");
            // The "0.#" format keeps at most one decimal, so 33.333 prints as "33.3" and 50 as
            // "50".
            sb.Append($": {cluster.Count} failure(s) ({cluster.Percentage.ToString("0.#", CultureInfo.InvariantCulture)}%)");
            var example = cluster.ExampleMessages.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(example)) sb.Append($" — e.g. {example}");
            sb.Append('\n');
        }
        return Result<string>.Success(AgentToolArgs.Truncate(sb.ToString(), MaxResultChars));
    }

    // ---------------- loft_cluster_findings (Armature) ----------------

    private async Task<Result<string>> ExecuteClusterFindingsAsync(JsonElement args, CancellationToken cancellationToken)
    {
        var window = ParseWindow(AgentToolArgs.GetString(args, "since"), DefaultInvestigationWindow);
        var path = AgentToolArgs.GetString(args, "path");
        // Defaults to 2 with a floor of 1. The clusterer gets this value, and this method does no
        // size filtering itself.
        var minClusterSize = Math.Max(AgentToolArgs.GetInt(args, "minClusterSize") ?? 2, 1);
        // Clamped to 1–50 and applied with Take after clustering, so only the first clusters in
        // the order the clusterer returns are shown.
        var limit = Math.Clamp(AgentToolArgs.GetInt(args, "limit") ?? 20, 1, 50);

        var clusters = (await _clusterer.ClusterAsync(window, path, minClusterSize, cancellationToken))
            .Take(limit).ToList();

        var scope = path is null ? "all monitored interfaces" : $"'{path}'";
        if (clusters.Count == 0)
            return Result<string>.Success(
                $"No finding clusters of at least {minClusterSize} on {scope} in the last {DescribeWindow(window)}. "
                + "Original findings are unchanged.");

        var sb = new StringBuilder();
        sb.Append($"Finding clusters for {scope} (last {DescribeWindow(window)}, ranked by severity then count; "
                  + $"original findings preserved): {clusters.Count} cluster(s)\n");
        foreach (var cluster in clusters)
        {
            sb.Append($"- [{cluster.DominantSeverity}] {cluster.Kind} {cluster.InterfaceId} · {cluster.Dimension} · {cluster.ErrorClass}: {cluster.Count} finding(s)");
            if (cluster.ExemplarFindingIds.Count > 0)
                sb.Append($" — e.g. {string.Join(", ", cluster.ExemplarFindingIds)}");
            sb.Append('\n');
        }
        return Result<string>.Success(AgentToolArgs.Truncate(sb.ToString(), MaxResultChars));
    }

    // ---------------- loft_baseline_drift (Kiln) ----------------

    private async Task<Result<string>> ExecuteBaselineDriftAsync(JsonElement args, CancellationToken cancellationToken)
    {
        var window = ParseWindow(AgentToolArgs.GetString(args, "since"), DefaultInvestigationWindow);
        var interfaceId = AgentToolArgs.GetString(args, "interfaceId");
        // Unrecognized or missing severities become null and go to ExplainAsync as they are.
        // "critical" and "error" both map to Critical.
        var minSeverity = ParseDeviationSeverity(AgentToolArgs.GetString(args, "severity"));

        var summary = await _baselineDrift.ExplainAsync(interfaceId, window, minSeverity, cancellationToken);

        var sb = new StringBuilder();
        sb.Append($"Baseline drift for {summary.Scope} (last {DescribeWindow(window)}): ");
        // The baseline state is reported only when one interface is named. With no interfaceId the
        // summary goes straight to the drift list.
        if (interfaceId is not null)
            sb.Append(summary.BaselineAvailable
                ? (summary.BaselineValid ? "baseline is established and valid. " : "baseline exists but is still in its initialization period. ")
                : "no stored baseline yet. ");

        if (summary.Drifts.Count == 0)
        {
            sb.Append("No changed dimensions in the window; behavior matches the baseline.");
            return Result<string>.Success(AgentToolArgs.Truncate(sb.ToString(), MaxResultChars));
        }

        sb.Append($"{summary.Drifts.Count} changed dimension(s):\n");
        foreach (var drift in summary.Drifts)
        {
            sb.Append($"- [{drift.Criticality}] {drift.InterfaceId} · {drift.FieldPath} · {drift.DeviationType}: {drift.AffectedTraffic} message(s) affected");
            // Only one of the two sides needs a value, and an absent side prints as ∅. For example
            // ChangedFrom "A" with no ChangedTo prints "(A → ∅)".
            if (!string.IsNullOrWhiteSpace(drift.ChangedFrom) || !string.IsNullOrWhiteSpace(drift.ChangedTo))
                sb.Append($" ({drift.ChangedFrom ?? "∅"} → {drift.ChangedTo ?? "∅"})");
            sb.Append('\n');
        }
        return Result<string>.Success(AgentToolArgs.Truncate(sb.ToString(), MaxResultChars));
    }

    // ---------------- loft_trace (Lens) ----------------

    private async Task<Result<string>> ExecuteTraceAsync(JsonElement args, CancellationToken cancellationToken)
    {
        var window = ParseWindow(AgentToolArgs.GetString(args, "since"), DefaultInvestigationWindow);
        var patientId = AgentToolArgs.GetString(args, "patientId");
        var accountNumber = AgentToolArgs.GetString(args, "accountNumber");
        var controlId = AgentToolArgs.GetString(args, "controlId");

        // With none of the three identifiers this returns a success with guidance text rather than
        // a failure, and the correlation engine is never queried.
        if (patientId is null && accountNumber is null && controlId is null)
            return Result<string>.Success("Provide a patientId (MRN), accountNumber, or controlId to trace across interfaces.");

        // Blank identifiers may still reach the query here: the check above only tests for null.
        var query = new PatientTraceQuery
        {
            PatientId = patientId,
            AccountNumber = accountNumber,
            ControlId = controlId,
            Since = DateTime.UtcNow - window,
        };
        var result = await _correlation.TracePatientAsync(query, cancellationToken);
        if (result.IsFailure) return Result<string>.Failure(result.Error.Message);

        var trace = result.Value;
        // The subject in the report takes patientId first, then accountNumber, then controlId,
        // even when more than one was supplied.
        var subject = patientId ?? accountNumber ?? controlId;
        if (trace.Events.Count == 0)
            return Result<string>.Success($"No correlated events for '{subject}' in the last {DescribeWindow(window)}.");

        var sb = new StringBuilder();
        // The interface count uses ordinal, case-sensitive distinctness, so IDs that differ only
        // in case count separately.
        sb.Append($"Trace for '{subject}' (last {DescribeWindow(window)}): {trace.Events.Count} event(s) across "
                  + $"{trace.Events.Select(e => e.InterfaceId).Distinct(StringComparer.Ordinal).Count()} interface(s), "
                  + $"spanning {DescribeWindow(trace.TotalSpan)}\n");
        // Events are listed oldest first regardless of the order the engine returns them in.
        foreach (var evt in trace.Events.OrderBy(e => e.Timestamp))
        {
            sb.Append($"- {evt.Timestamp.ToString("u", CultureInfo.InvariantCulture)} {evt.InterfaceName} · {evt.MessageType} · {evt.ValidationStatus}");
            if (!string.IsNullOrWhiteSpace(evt.ControlId)) sb.Append($" · ctrl {evt.ControlId}");
            sb.Append('\n');
        }
        // The gaps section is left out entirely when there are none.
        var gaps = trace.Gaps;
        if (gaps.Count > 0)
        {
            sb.Append($"Sequence gaps: {gaps.Count}\n");
            foreach (var gap in gaps)
            {
                sb.Append($"- {gap.SequenceName}: expected {gap.ExpectedStep} after {gap.AfterStep}");
                if (!string.IsNullOrWhiteSpace(gap.ExpectedInterface)) sb.Append($" on {gap.ExpectedInterface}");
                sb.Append('\n');
            }
        }
        return Result<string>.Success(AgentToolArgs.Truncate(sb.ToString(), MaxResultChars));
    }

    // ---------------- loft_evidence_pack (Keystone) ----------------

    private async Task<Result<string>> ExecuteEvidencePackAsync(JsonElement args, CancellationToken cancellationToken)
    {
        // Evidence packs use the seven-day investigation window by default. Both path and
        // patientId are optional and may be null.
        var window = ParseWindow(AgentToolArgs.GetString(args, "since"), DefaultInvestigationWindow);
        var request = new LoftEvidencePackRequest
        {
            Window = window,
            InterfacePath = AgentToolArgs.GetString(args, "path"),
            PatientId = AgentToolArgs.GetString(args, "patientId"),
        };
        var result = await _evidencePack.AssembleAsync(request, cancellationToken);
        if (result.IsFailure) return Result<string>.Failure(result.Error);
        // The typed result is serialized with the codec rather than formatted as text, which is
        // the string VerifyArtifactAsync later decodes.
        return _codec.Serialize(result.Value);
    }

    // ---------------- loft_remediation_draft (Keystone) ----------------

    private async Task<Result<string>> ExecuteRemediationDraftAsync(JsonElement args, CancellationToken cancellationToken)
    {
        // Both request fields come straight from the arguments and may be null; whether that is
        // acceptable is left to DraftAsync.
        var request = new LoftRemediationDraftRequest
        {
            FingerprintKey = AgentToolArgs.GetString(args, "fingerprintKey"),
            InterfaceId = AgentToolArgs.GetString(args, "interfaceId"),
        };
        var result = await _remediationDraft.DraftAsync(request, cancellationToken);
        if (result.IsFailure) return Result<string>.Failure(result.Error);
        // Serialized the same way as the evidence pack so that artifact verification can decode
        // it.
        return _codec.Serialize(result.Value);
    }

    /// <summary>
    /// MessageContent is left null because alerts carry only the summary, not the raw message.
    /// </summary>
    private static TimestampedError ToTimestampedError(LoftAlert alert) => new()
    {
        Timestamp = alert.Timestamp,
        Error = new ValidationIssue
        {
            Location = alert.MessageType ?? "(unspecified)",
            Severity = ParseSeverity(alert.Severity),
            Message = alert.Summary,
            RuleId = alert.SendingApplication ?? string.Empty,
        },
        MessageContent = null,
    };

    /// <summary>
    /// A blank requested path matches every alert. Otherwise the match is a case-insensitive
    /// substring test, and alerts with no path never match.
    /// </summary>
    private static bool MatchesPath(string? alertPath, string? requested)
        => string.IsNullOrWhiteSpace(requested)
           || (alertPath is not null && alertPath.Contains(requested, StringComparison.OrdinalIgnoreCase));

    /// <summary>Higher = more severe. Unknown labels sort below everything.</summary>
    private static int SeverityRank(string? severity) => severity?.Trim().ToLowerInvariant() switch
    {
        "error" => 3,
        "warning" or "warn" => 2,
        "info" or "information" => 1,
        _ => 0,
    };

    /// <summary>
    /// Unlike SeverityRank, which puts unknown labels at 0, this treats null or unknown labels as
    /// Error, so unlabeled alerts count as errors in pattern analysis.
    /// </summary>
    private static ValidationSeverity ParseSeverity(string? severity) => severity?.Trim().ToLowerInvariant() switch
    {
        "warning" or "warn" => ValidationSeverity.Warning,
        "info" or "information" => ValidationSeverity.Info,
        _ => ValidationSeverity.Error,
    };

    /// <summary>
    /// Maps onto the three deviation levels. The nullable return marks "no recognized severity"
    /// instead of picking a default level.
    /// </summary>
    private static DeviationSeverity? ParseDeviationSeverity(string? severity) => severity?.Trim().ToLowerInvariant() switch
    {
        "error" or "critical" => DeviationSeverity.Critical,
        "warning" or "warn" => DeviationSeverity.Warning,
        "info" or "information" => DeviationSeverity.Info,
        _ => null,
    };

    /// <summary>Parses window shorthand (<c>90m</c>, <c>24h</c>, <c>7d</c>, <c>2w</c>) with a lenient fallback.</summary>
    private static TimeSpan ParseWindow(string? value, TimeSpan fallback)
    {
        // Null or blank input uses the tool family's default window.
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var text = value.Trim();
        // The last character is the unit and the rest is the amount. A bare "h" leaves an empty
        // amount, and "5" uses the digit as its unit; both fall back to the default.
        var unit = char.ToLowerInvariant(text[^1]);
        // Amounts may be fractional: "1.5h" is 90 minutes. Zero, negative or unparsable amounts
        // use the fallback.
        if (!double.TryParse(text[..^1], NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            return fallback;
        return unit switch
        {
            'm' => TimeSpan.FromMinutes(amount),
            'h' => TimeSpan.FromHours(amount),
            'd' => TimeSpan.FromDays(amount),
            'w' => TimeSpan.FromDays(amount * 7),
            _ => fallback,
        };
    }

    /// <summary>
    /// Picks the largest unit of at least 1, with one optional decimal. For example 90 minutes
    /// prints "1.5h", 36 hours prints "1.5d", and 30 minutes prints "30m".
    /// </summary>
    private static string DescribeWindow(TimeSpan window)
    {
        if (window.TotalDays >= 1) return $"{window.TotalDays:0.#}d";
        if (window.TotalHours >= 1) return $"{window.TotalHours:0.#}h";
        return $"{window.TotalMinutes:0.#}m";
    }
}
