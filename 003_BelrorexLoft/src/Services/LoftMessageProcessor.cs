/*
 * Validates one healthcare message and reports the outcome, whether the message comes from a file
 * read here or from an already-ingested message. Each message passes through standard detection by
 * plugin, the validation engine, and header extraction. It then goes through metrics recording and
 * optional alerting, and ends as a LoftProcessingResult. A LoftProcessingContext is built per
 * message and shared with the injected stages, which run at fixed slots: after validation, after
 * header extraction, after metrics, and only on validation failure. Alerts go to every registered
 * provider and are then persisted to alert history, and each sent alert adds one line to the
 * result.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Standards;
using Belrorex.Core.Domain.Validation;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Ingestion;
using Belrorex.Loft.Metrics;
using Belrorex.Loft.Processing;

namespace Belrorex.Loft.Services;

/// <summary>
/// Processes healthcare messages from any ingestion source (file, MLLP, or REST)
/// using the actual Belrorex validation engine with all standard plugins.
/// </summary>
public class LoftMessageProcessor : ILoftProcessor
{
    private readonly IMessageValidationService _validationService;
    private readonly IEnumerable<IStandardValidationPlugin> _standardPlugins;
    private readonly IEnumerable<IStandardHeaderExtractor> _headerExtractors;
    private readonly IAlertProviderRegistry _alertProviderRegistry;
    private readonly ILoftMetricsStore _metricsStore;
    private readonly ILoftProcessingStage[] _stages;
    private readonly ILogger<LoftMessageProcessor> _logger;

    /// <param name="stages">
    /// Post-processing stages, ordered by phase and then by order. A null or empty value (the default)
    /// runs the processor's own pipeline only; otherwise each stage runs at the pipeline slot
    /// matching its phase.
    /// </param>
    public LoftMessageProcessor(
        IMessageValidationService validationService,
        IEnumerable<IStandardValidationPlugin> standardPlugins,
        IEnumerable<IStandardHeaderExtractor> headerExtractors,
        IAlertProviderRegistry alertProviderRegistry,
        ILoftMetricsStore metricsStore,
        ILogger<LoftMessageProcessor> logger,
        IEnumerable<ILoftProcessingStage>? stages = null)
    {
        _validationService = validationService ?? throw new ArgumentNullException(nameof(validationService));
        _standardPlugins = standardPlugins ?? throw new ArgumentNullException(nameof(standardPlugins));
        _headerExtractors = headerExtractors ?? throw new ArgumentNullException(nameof(headerExtractors));
        _alertProviderRegistry = alertProviderRegistry ?? throw new ArgumentNullException(nameof(alertProviderRegistry));
        _metricsStore = metricsStore ?? throw new ArgumentNullException(nameof(metricsStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Stages are sorted once here, so RunStagesAsync never re-sorts. OrderBy and ThenBy are
        // stable, so two stages with equal Phase and Order keep the order in which they were
        // supplied.
        _stages = (stages ?? Array.Empty<ILoftProcessingStage>())
            .OrderBy(s => s.Phase)
            .ThenBy(s => s.Order)
            .ToArray();
    }

    /// <summary>Runs the registered stages for one pipeline slot, in phase/order sequence.</summary>
    private async Task RunStagesAsync(LoftPipelinePhase phase, LoftProcessingContext context, CancellationToken cancellationToken)
    {
        // Scans every stage for each slot and skips the ones in other phases. Because _stages is
        // already sorted, the stages of one phase run in ascending Order, each awaited before the
        // next. An exception from a stage propagates and ends processing of the message.
        foreach (var stage in _stages)
        {
            if (stage.Phase == phase)
            {
                await stage.ExecuteAsync(context, cancellationToken);
            }
        }
    }

    /// <summary>Compatibility overload for the <see cref="ILoftProcessor"/> contract (profile name only).</summary>
    public Task<Result<LoftProcessingResult>> ProcessFileAsync(
        string filePath,
        string? profileName = null,
        CancellationToken cancellationToken = default)
        => ProcessFileAsync(filePath, profileName is null
            ? LoftProcessingOptions.Default
            : LoftProcessingOptions.Default with { ProfileName = profileName }, cancellationToken);

    /// <summary>Compatibility overload for the <see cref="ILoftProcessor"/> contract (profile name only).</summary>
    public Task<Result<LoftProcessingResult>> ProcessMessageAsync(
        IngestedMessage message,
        string? profileName = null,
        CancellationToken cancellationToken = default)
        => ProcessMessageAsync(message, profileName is null
            ? LoftProcessingOptions.Default
            : LoftProcessingOptions.Default with { ProfileName = profileName }, cancellationToken);

    /// <summary>
    /// Wraps a file read in an IngestedMessage and hands it to ProcessMessageAsync, which holds all
    /// the validation logic.
    /// </summary>
    public async Task<Result<LoftProcessingResult>> ProcessFileAsync(
        string filePath,
        LoftProcessingOptions options,
        CancellationToken cancellationToken = default)
    {
        string content;
        try
        {
            content = await File.ReadAllTextAsync(filePath, cancellationToken);
        }
        catch (Exception ex)
        {
            // Catching Exception also catches cancellation during the read. Any read error
            // therefore becomes a failure result rather than a thrown exception.
            _logger.LogError(ex, "Failed to read file {File}", filePath);
            return Result<LoftProcessingResult>.Failure($"Failed to read file: {ex.Message}");
        }

        // A whitespace-only file is rejected here with a file-specific message, before an
        // IngestedMessage is built.
        if (string.IsNullOrWhiteSpace(content))
            return Result<LoftProcessingResult>.Failure("File is empty");

        // Files always get the fixed interface id "file-watcher", and the bare file name is kept
        // in metadata under "file_name".
        var message = new IngestedMessage(
            InterfaceId: "file-watcher",
            RawContent: content,
            SourceType: "file_watcher",
            FilePath: filePath,
            ReceivedAt: DateTimeOffset.UtcNow,
            Metadata: new Dictionary<string, string> { ["file_name"] = Path.GetFileName(filePath) });

        return await ProcessMessageAsync(message, options, cancellationToken);
    }

    /// <summary>
    /// Processes an already-ingested message (from any source) instead of reading a file.
    /// This is the single path every ingestion source converges on.
    /// </summary>
    public async Task<Result<LoftProcessingResult>> ProcessMessageAsync(
        IngestedMessage message,
        LoftProcessingOptions options,
        CancellationToken cancellationToken = default)
    {
        // Started before validation, so ProcessingTime covers validation, stages, metrics and
        // alerts. Early failure returns report no timing.
        var stopwatch = Stopwatch.StartNew();
        var content = message.RawContent;
        // Non-file sources get a synthetic label. For example, SourceType "mllp" and InterfaceId
        // "adt-in" give "[mllp:adt-in]". This label is used for metrics, alerts and the result's
        // FilePath.
        var sourceLabel = message.FilePath ?? $"[{message.SourceType}:{message.InterfaceId}]";

        if (string.IsNullOrWhiteSpace(content))
            return Result<LoftProcessingResult>.Failure("Message content is empty");

        // A null here means no plugin claimed the content, so nothing is validated or recorded for
        // it.
        var standard = DetectStandard(content);
        if (standard == null)
            return Result<LoftProcessingResult>.Failure("Unable to detect message standard");

        // The engine receives the lowercase canonical name, such as "hl7", not the display label
        // stored on the context.
        var validationResult = await _validationService.ValidateAsync(
            content,
            ToCanonical(standard),
            options.ProfileName,
            options.Mode);

        // This separates an engine failure from an invalid message. An engine failure returns a
        // failure result, while an invalid message still continues and returns Success with
        // IsValid false.
        if (!validationResult.IsSuccess)
            return Result<LoftProcessingResult>.Failure($"Validation engine error: {validationResult.Error.Message}");

        var validation = validationResult.Value;

        // Per-message context shared by all stages: each stage reads its inputs from and
        // writes its outputs to this one object.
        var context = new LoftProcessingContext
        {
            Message = message,
            Content = content,
            SourceLabel = sourceLabel,
            Standard = standard,
            Validation = validation,
            MessageId = Guid.NewGuid(),        // threads this message's post-receipt stages together
            Stopwatch = stopwatch,
            TrackOrderLinkage = options.TrackOrderLinkage,
            MpiEndpoint = options.MpiEndpoint,
            MpiTimeout = options.MpiTimeout,
            EmitAlerts = options.EmitAlerts
        };

        // Header extraction runs before the first stage slot, so stages in both the PostValidation
        // and PostHeaderExtraction slots can already read MessageType and SendingApp.
        var (messageType, sendingApp) = ExtractMessageHeader(content, standard);
        context.MessageType = messageType;
        context.SendingApp = sendingApp;

        await RunStagesAsync(LoftPipelinePhase.PostValidation, context, cancellationToken);
        await RunStagesAsync(LoftPipelinePhase.PostHeaderExtraction, context, cancellationToken);

        // Exactly one success or error record is written per validated message. Unlike alert
        // history, a metrics exception here is not caught and propagates to the caller.
        if (validation.IsValid)
            await _metricsStore.RecordSuccessAsync(sourceLabel, messageType);
        else
            await _metricsStore.RecordErrorAsync(sourceLabel, validation.ErrorCount, messageType);

        await RunStagesAsync(LoftPipelinePhase.PostMetrics, context, cancellationToken);

        var alertMessages = new List<string>();

        // Severity falls back to "Warning" when the message is invalid but has zero errors. For
        // example, ErrorCount 0 with IsValid false gives "Warning", while ErrorCount 2 gives
        // "Error".
        if (options.EmitAlerts && !validation.IsValid)
        {
            var alert = BuildContentAlert(sourceLabel, content, messageType, sendingApp, validation,
                severity: validation.ErrorCount > 0 ? "Error" : "Warning",
                summary: $"Validation failed: {validation.ErrorCount} error(s), {validation.WarningCount} warning(s)",
                alertKind: "content-validation",
                interfaceId: message.InterfaceId);

            await SendAndRecordAlertAsync(alert, alertMessages, cancellationToken);

            // Publish the content-validation alert into the context before the failure-only stage
            // slot runs, so stages there can read it off the context.
            context.Alert = alert;
            // This slot runs only when EmitAlerts is set and the message is invalid. With
            // EmitAlerts off, ValidationFailure stages never run.
            await RunStagesAsync(LoftPipelinePhase.ValidationFailure, context, cancellationToken);
        }
        else if (options.EmitAlerts && options.AlertOnWarnings && validation.WarningCount > 0)
        {
            var alert = BuildContentAlert(sourceLabel, content, messageType, sendingApp, validation,
                severity: "Warning",
                summary: $"Validation warnings: {validation.WarningCount} warning(s) on an otherwise-valid message",
                alertKind: "content-warning",
                interfaceId: message.InterfaceId);

            await SendAndRecordAlertAsync(alert, alertMessages, cancellationToken);
        }

        // Clinical-sense review findings are advisory: they surface as a Warning-severity alert.
        if (options.EmitAlerts && validation.SemanticFindings.Count > 0)
        {
            // This alert is independent of the content alerts above. One message can therefore
            // produce two alerts and two entries in alertMessages.
            var semanticAlert = BuildSemanticAlert(sourceLabel, content, messageType, sendingApp, validation, message.InterfaceId);

            await SendAndRecordAlertAsync(semanticAlert, alertMessages, cancellationToken);
        }

        stopwatch.Stop();

        // FilePath carries sourceLabel, so for non-file sources it holds the bracketed label
        // rather than a path.
        return Result<LoftProcessingResult>.Success(new LoftProcessingResult
        {
            FilePath = sourceLabel,
            IsValid = validation.IsValid,
            ErrorCount = validation.ErrorCount,
            WarningCount = validation.WarningCount,
            ProcessingTime = stopwatch.Elapsed,
            MessageType = messageType,
            SendingApplication = sendingApp,
            AlertMessages = alertMessages
        });
    }

    /// <summary>
    /// Reports semantic findings as warnings only: ErrorCount is always 0 and WarningCount equals
    /// the number of findings. A finding with no evidence fields gets the location "Clinical
    /// content"; otherwise its evidence fields are joined with ", ".
    /// </summary>
    private static LoftAlert BuildSemanticAlert(
        string sourceLabel,
        string content,
        string? messageType,
        string? sendingApp,
        ValidationResult validation,
        string? interfaceId)
    {
        return new LoftAlert
        {
            FilePath = sourceLabel,
            Severity = "Warning",
            Summary = $"Clinical sense review: {validation.SemanticFindings.Count} advisory finding(s)",
            Timestamp = DateTime.UtcNow,
            ErrorCount = 0,
            WarningCount = validation.SemanticFindings.Count,
            MessageType = messageType,
            SendingApplication = sendingApp,
            AlertKind = "semantic-advisory",
            InterfaceId = interfaceId,
            Details = validation.SemanticFindings
                .Select(f => $"[{SemanticRuleId(f.FaultClass)}] {f.Finding}")
                .ToList(),
            StructuredDetails = new AlertStructuredDetails
            {
                OriginalMessage = content,
                ValidationErrors = validation.SemanticFindings
                    .Select(f => new AlertValidationIssue
                    {
                        Location = f.EvidenceFields.Count > 0 ? string.Join(", ", f.EvidenceFields) : "Clinical content",
                        Severity = f.Severity.ToString(),
                        Message = f.Finding,
                        RuleId = SemanticRuleId(f.FaultClass)
                    })
                    .ToList()
            }
        };
    }

    /// <summary>
    /// Formats the enum's integer value with at least two digits. A value of 3 gives "SEM-F03", 12
    /// gives "SEM-F12", and 100 gives "SEM-F100".
    /// </summary>
    private static string SemanticRuleId(SemanticFaultClass faultClass) => $"SEM-F{(int)faultClass:00}";

    /// <summary>
    /// Copies every validation issue, of any severity, into both the readable Details lines and the
    /// structured issue list. The caller chooses severity, summary and kind.
    /// </summary>
    private static LoftAlert BuildContentAlert(
        string sourceLabel,
        string content,
        string? messageType,
        string? sendingApp,
        ValidationResult validation,
        string severity,
        string summary,
        string alertKind,
        string? interfaceId)
    {
        return new LoftAlert
        {
            FilePath = sourceLabel,
            Severity = severity,
            Summary = summary,
            Timestamp = DateTime.UtcNow,
            ErrorCount = validation.ErrorCount,
            WarningCount = validation.WarningCount,
            MessageType = messageType,
            SendingApplication = sendingApp,
            AlertKind = alertKind,
            InterfaceId = interfaceId,
            Details = validation.Issues.Select(i => $"[{i.Severity}] {i.Location}: {i.Message}").ToList(),
            StructuredDetails = new AlertStructuredDetails
            {
                OriginalMessage = content,
                ValidationErrors = validation.Issues.Select(i => new AlertValidationIssue
                {
                    Location = i.Location,
                    Severity = i.Severity.ToString(),
                    Message = i.Message,
                    RuleId = i.RuleId
                }).ToList()
            }
        };
    }

    /// <summary>
    /// Sending happens first and is not guarded, so a provider failure propagates and nothing is
    /// added or persisted. The provider count is asked of the registry separately, after the send.
    /// </summary>
    private async Task SendAndRecordAlertAsync(LoftAlert alert, List<string> alertMessages, CancellationToken cancellationToken)
    {
        await _alertProviderRegistry.SendAlertToAllAsync(alert, cancellationToken);
        alertMessages.Add($"Alert sent via {_alertProviderRegistry.GetProvidersFor(alert).Count} provider(s)");

        // A failure to persist alert history is only logged, so an alert that was already sent
        // does not turn the message into an error.
        try
        {
            await _metricsStore.RecordAlertAsync(alert);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist alert to history");
        }
    }

    /// <summary>
    /// The first plugin whose CanHandle accepts the content wins, so plugin enumeration order
    /// decides overlapping matches. Unrecognised plugin names pass through unchanged, and no match
    /// yields null.
    /// </summary>
    private string? DetectStandard(string content)
    {
        var plugin = _standardPlugins.FirstOrDefault(p => p.CanHandle(content));
        return plugin?.StandardName switch
        {
            "hl7" => "HL7v2",
            "fhir" => "FHIR",
            "ncpdp" => "NCPDP",
            "ccda" => "CCDA",
            "x12" => "X12",
            var other => other
        };
    }

    /// <summary>
    /// This reverses DetectStandard's mapping for the five known labels. Any other label is
    /// lowercased, so a pass-through name like "Foo" becomes "foo".
    /// </summary>
    private static string ToCanonical(string loftStandardLabel) => loftStandardLabel switch
    {
        "HL7v2" => "hl7",
        "FHIR" => "fhir",
        "NCPDP" => "ncpdp",
        "CCDA" => "ccda",
        "X12" => "x12",
        var other => other.ToLowerInvariant()
    };

    /// <summary>
    /// Extractors are matched to the canonical name ignoring case, and the first match is used.
    /// </summary>
    private (string? messageType, string? sendingApp) ExtractMessageHeader(string content, string standard)
    {
        var canonicalStandard = ToCanonical(standard);
        var extractor = _headerExtractors.FirstOrDefault(e => string.Equals(e.StandardName, canonicalStandard, StringComparison.OrdinalIgnoreCase));
        // With no extractor, both values are null, and metrics, alerts and the result carry a null
        // message type and sending application.
        if (extractor == null)
            return (null, null);

        var header = extractor.Extract(content);
        return (header.MessageType, header.SendingApp);
    }
}
