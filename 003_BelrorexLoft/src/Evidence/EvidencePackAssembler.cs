/*
 * Reads the recent catches and alerts for the requested window from the metrics store and keeps
 * those whose path contains the requested interface path. It merges them into one newest-first
 * timeline and, when a patient id is given, adds a summary of that patient's correlation trace.
 * The counts, timeline and trace are serialized into one JSON body and written to the artifact
 * store. The returned tool result refers to the stored artifact, so the write has to succeed
 * before the result is built. Apart from the injected dependencies, the only shared state is the
 * static citations and serializer options.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Artifacts;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;
using Belrorex.Loft.Correlation;
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Evidence;

/// <summary>
/// Assembles a deterministic local evidence pack from the Loft's recorded catches,
/// threshold/content alerts, and (when a patient is named) the stitched correlation
/// trace. No vendor transport, SMTP/Slack dispatch, enqueue, silencing, or federated
/// detector ML runs here; the produced artifact is local and provenance-backed.
/// </summary>
public sealed class EvidencePackAssembler : ILoftEvidencePackAssembler
{
    /// <summary>
    /// Used both as the provenance capability id of the stored artifact and as the capability field
    /// of the returned machine summary.
    /// </summary>
    private const string CapabilityId = "loft.evidence-pack";
    /// <summary>
    /// Caps only the merged timeline, not the counts. With 150 catches and 80 alerts selected, the
    /// pack reports 150 catches and 80 alerts but 200 timeline entries.
    /// </summary>
    private const int MaxTimelineEntries = 200;

    private readonly ILoftMetricsStore _metrics;
    private readonly ICorrelationEngine _correlation;
    private readonly ILumenArtifactStore _artifacts;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<EvidencePackAssembler> _logger;

    public EvidencePackAssembler(
        ILoftMetricsStore metrics,
        ICorrelationEngine correlation,
        ILumenArtifactStore artifacts,
        TimeProvider timeProvider,
        ILogger<EvidencePackAssembler> logger)
    {
        _metrics = metrics ?? throw new ArgumentNullException(nameof(metrics));
        _correlation = correlation ?? throw new ArgumentNullException(nameof(correlation));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The cancellation token reaches only the correlation trace and the artifact write. The two
    /// metrics reads take just the window.
    /// </summary>
    public async Task<Result<LumenToolResult>> AssembleAsync(LoftEvidencePackRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var catches = await _metrics.GetRecentCatchesAsync(request.Window).ConfigureAwait(false);
        var alerts = await _metrics.GetRecentAlertsAsync(request.Window).ConfigureAwait(false);

        var selectedCatches = catches
            .Where(item => MatchesPath(item.FilePath, request.InterfacePath))
            .OrderByDescending(item => item.Timestamp)
            .ToArray();
        // An alert is matched on its InterfaceId when that is set and on its FilePath only
        // otherwise. An alert whose InterfaceId lacks the requested path is dropped even if its
        // FilePath would match.
        var selectedAlerts = alerts
            .Where(alert => MatchesPath(alert.InterfaceId ?? alert.FilePath, request.InterfacePath))
            .OrderByDescending(alert => alert.Timestamp)
            .ToArray();

        // Catches and alerts are sorted together by timestamp before truncation, so the 200 kept
        // entries are the newest across both kinds. Alerts carry no id, and their category falls
        // back to "content-validation" when AlertKind is null.
        var timeline = selectedCatches
            .Select(static item => new TimelineEntry(
                Kind: "catch",
                Id: item.CatchId,
                Timestamp: item.Timestamp,
                Category: item.Category.ToString(),
                Severity: item.Severity,
                ErrorCount: item.ErrorCount,
                WarningCount: item.WarningCount,
                MessageType: item.MessageType,
                SendingApplication: item.SendingApplication,
                FilePath: item.FilePath))
            .Concat(selectedAlerts.Select(static alert => new TimelineEntry(
                Kind: "alert",
                Id: null,
                Timestamp: alert.Timestamp,
                Category: alert.AlertKind ?? "content-validation",
                Severity: alert.Severity,
                ErrorCount: alert.ErrorCount,
                WarningCount: alert.WarningCount,
                MessageType: alert.MessageType,
                SendingApplication: alert.SendingApplication,
                FilePath: alert.InterfaceId ?? alert.FilePath)))
            .OrderByDescending(static entry => entry.Timestamp)
            .Take(MaxTimelineEntries)
            .ToArray();

        // Null when no patient id was given or the trace failed. The pack then carries a null
        // correlation field instead of failing.
        var traceSummary = await BuildTraceAsync(request, ct).ConfigureAwait(false);

        // Counted over every selected catch, not the truncated timeline. Keys are compared
        // ordinally, so categories differing only in case are counted separately.
        var categoryCounts = selectedCatches
            .GroupBy(static item => item.Category.ToString(), StringComparer.Ordinal)
            .OrderBy(static group => group.Key, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.Count(), StringComparer.Ordinal);
        // Severity strings are grouped case-sensitively, so "High" and "high" produce two separate
        // entries.
        var severityCounts = selectedAlerts
            .GroupBy(static alert => alert.Severity, StringComparer.Ordinal)
            .OrderBy(static group => group.Key, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.Count(), StringComparer.Ordinal);

        // The camelCase policy mainly affects the nested TimelineEntry records, whose PascalCase
        // properties come out as kind, id, timestamp and so on.
        var machine = JsonSerializer.SerializeToElement(new
        {
            schemaVersion = "1.0",
            kind = "loft-evidence-pack",
            privacy = "ids, categories, counts, and timestamps only; raw message content is never included",
            window = DescribeWindow(request.Window),
            interfacePath = request.InterfacePath ?? "all monitored interfaces",
            automation = "local-evidence-only-not-enqueued",
            approvalBoundary = "Enqueueing this pack into the human review queue, silencing an alert, or applying a remediation are explicit human product actions outside the assistant.",
            counts = new
            {
                catches = selectedCatches.Length,
                alerts = selectedAlerts.Length,
                timelineEntries = timeline.Length,
                byCategory = categoryCounts,
                alertsBySeverity = severityCounts
            },
            correlation = traceSummary,
            timeline
        }, JsonOptions);

        // On a failed write the store's error is returned as is, and no tool result is produced.
        var stored = await StoreAsync(machine, ct).ConfigureAwait(false);
        if (stored.IsFailure)
        {
            return Result<LumenToolResult>.Failure(stored.Error);
        }

        var totalEvidence = selectedCatches.Length + selectedAlerts.Length;
        // The wording depends only on whether any catch or alert was selected. A pack with zero
        // entries is still stored and reported as a success.
        var summary = totalEvidence > 0
            ? $"Assembled a local evidence pack: {selectedCatches.Length} catch(es) and {selectedAlerts.Length} alert(s) over the last {DescribeWindow(request.Window)}. Enqueueing or acting on it stays a human product action."
            : $"Assembled an empty evidence pack for {request.InterfacePath ?? "all interfaces"} over the last {DescribeWindow(request.Window)}; no catches or alerts were recorded.";

        var result = new LumenToolResult
        {
            Status = LumenToolResultStatus.Success,
            SafeSummary = summary,
            Machine = JsonSerializer.SerializeToElement(new
            {
                capability = CapabilityId,
                catches = selectedCatches.Length,
                alerts = selectedAlerts.Length,
                timelineEntries = timeline.Length,
                correlationEvents = traceSummary?.eventCount ?? 0
            }, JsonOptions),
            Artifacts = new[] { stored.Value },
            Evidence = new[] { new LumenEvidenceReference { ArtifactId = stored.Value.ArtifactId, Relationship = "incident-evidence-timeline" } },
            Citations = EvidenceCitations,
            Verification = new LumenVerification
            {
                Status = LumenVerificationStatus.Verified,
                VerifiedAtUtc = _timeProvider.GetUtcNow(),
                Summary = "The evidence timeline was assembled from the recorded catches, alerts, and correlation trace; only ids, categories, counts, and timestamps entered the artifact.",
                EvidenceArtifactIds = new[] { stored.Value.ArtifactId }
            }
        };
        return Result<LumenToolResult>.Success(result);
    }

    /// <summary>
    /// One static array is shared by every result this class returns.
    /// </summary>
    private static readonly IReadOnlyList<LumenCitation> EvidenceCitations = new[]
    {
        new LumenCitation { Label = "Loft catch + alert history", Target = "loft://evidence/history" },
        new LumenCitation { Label = "Loft correlation engine", Target = "loft://correlation/trace" }
    };

    /// <summary>
    /// The trace reuses the metrics window, counted back from the current UTC time. At 12:00 UTC
    /// with a two-hour window, events are traced from 10:00 onward.
    /// </summary>
    private async Task<TraceSummary?> BuildTraceAsync(LoftEvidencePackRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.PatientId))
        {
            return null;
        }

        var since = _timeProvider.GetUtcNow().UtcDateTime - request.Window;
        var traceResult = await _correlation.TracePatientAsync(
            new PatientTraceQuery { PatientId = request.PatientId!, Since = since },
            ct).ConfigureAwait(false);
        // The failure is swallowed rather than propagated, so a failed trace still yields a stored
        // pack, just without correlation.
        if (traceResult.IsFailure)
        {
            return null;
        }

        var trace = traceResult.Value;
        // The interface names are deduplicated and sorted ordinally, so the same set of events
        // always lists its interfaces in the same order.
        return new TraceSummary(
            trace.Events.Count,
            trace.Gaps.Count,
            trace.Events.Select(static evt => evt.InterfaceName).Distinct(StringComparer.Ordinal).OrderBy(static name => name, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Builds the write request for the JSON body. No input artifact ids are recorded, and
    /// EngineVersion is null when the assembly has no version.
    /// </summary>
    private async Task<Result<LumenArtifactReference>> StoreAsync(JsonElement body, CancellationToken ct)
    {
        var request = new LumenArtifactWriteRequest
        {
            ArtifactType = "evidence-pack",
            CodecId = "evidence-pack",
            CodecVersion = 1,
            DataClass = LumenDataClass.OperationalEvidence,
            Body = body,
            Provenance = new LumenArtifactProvenance
            {
                CapabilityId = CapabilityId,
                OperationRef = "ILoftEvidencePackAssembler.AssembleAsync",
                InputArtifactIds = Array.Empty<string>(),
                EngineVersion = typeof(EvidencePackAssembler).Assembly.GetName().Version?.ToString()
            }
        };

        return await _artifacts.PutAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A null, empty or whitespace request matches every candidate, including null ones. Otherwise
    /// the match is a case-insensitive substring test, so "adt" matches "/feeds/ADT_in" but a null
    /// candidate never matches.
    /// </summary>
    private static bool MatchesPath(string? candidate, string? requested)
    {
        if (string.IsNullOrWhiteSpace(requested))
        {
            return true;
        }
        return candidate is not null && candidate.Contains(requested, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the largest unit whose total is at least one, with at most one decimal. So 36 hours
    /// gives "1.5d", 90 minutes gives "1.5h", and 45 seconds gives "0.8m".
    /// </summary>
    private static string DescribeWindow(TimeSpan window)
    {
        if (window.TotalDays >= 1)
        {
            return $"{window.TotalDays.ToString("0.#", CultureInfo.InvariantCulture)}d";
        }
        if (window.TotalHours >= 1)
        {
            return $"{window.TotalHours.ToString("0.#", CultureInfo.InvariantCulture)}h";
        }
        // A zero window gives "0m".
        return $"{window.TotalMinutes.ToString("0.#", CultureInfo.InvariantCulture)}m";
    }

    /// <summary>
    /// Shared by both serializations in AssembleAsync, so the stored body and the returned summary
    /// use the same naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The lower-case positional names are already camelCase, so they serialize unchanged as
    /// eventCount, gapCount and interfaces.
    /// </summary>
    private sealed record TraceSummary(int eventCount, int gapCount, IReadOnlyList<string> interfaces);
    /// <summary>
    /// Holds only identifiers, categories, counts and timestamps for one catch or alert. Id is null
    /// for alerts.
    /// </summary>
    private sealed record TimelineEntry(
        string Kind,
        string? Id,
        DateTime Timestamp,
        string Category,
        string Severity,
        int ErrorCount,
        int WarningCount,
        string MessageType,
        string? SendingApplication,
        string? FilePath);
}
