/*
 * Runs intelligence analysis after validation, on a background task that never holds up the
 * pipeline. Analysis only starts when the message's interface has intelligence enabled. The
 * background work compares a one-message metrics sample against stored baselines and observes
 * field drift. It classifies deviations from three sources: validation issues, baseline deviations
 * and field drift. Each deviation is recorded through the fingerprint service, and alerts are
 * raised only when the context allows them. ExecuteAsync copies context values into locals, starts
 * the task and returns at once; any failure inside the task is logged at Debug and dropped.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Intelligence;

namespace Belrorex.Loft.Processing;

public sealed class IntelligencePipelineStage : ILoftProcessingStage
{
    private readonly IBaselineService _baselineService;
    private readonly IDeviationClassifier _deviationClassifier;
    private readonly IFingerprintService _fingerprintService;
    private readonly IFieldDriftService _fieldDriftService;
    private readonly IAlertProviderRegistry _alertRegistry;
    private readonly IAlertHistorySink _alertHistory;
    /// <summary>
    /// Optional; when absent, every message gets a fresh default IntelligenceConfiguration, and its
    /// Enabled flag alone decides whether analysis runs.
    /// </summary>
    private readonly IntelligenceConfigurationStore? _intelligenceConfig;
    private readonly ILogger<IntelligencePipelineStage> _logger;

    // Fire-and-forget tasks are tracked for test observability (await in tests).
    internal Task? LastDispatch { get; private set; }

    public IntelligencePipelineStage(
        IBaselineService baselineService,
        IDeviationClassifier deviationClassifier,
        IFingerprintService fingerprintService,
        IFieldDriftService fieldDriftService,
        IAlertProviderRegistry alertRegistry,
        IAlertHistorySink alertHistory,
        ILogger<IntelligencePipelineStage> logger,
        IntelligenceConfigurationStore? intelligenceConfig = null)
    {
        _baselineService = baselineService ?? throw new ArgumentNullException(nameof(baselineService));
        _deviationClassifier = deviationClassifier ?? throw new ArgumentNullException(nameof(deviationClassifier));
        _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));
        _fieldDriftService = fieldDriftService ?? throw new ArgumentNullException(nameof(fieldDriftService));
        _alertRegistry = alertRegistry ?? throw new ArgumentNullException(nameof(alertRegistry));
        _alertHistory = alertHistory ?? throw new ArgumentNullException(nameof(alertHistory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _intelligenceConfig = intelligenceConfig;
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostValidation;

    public int Order => 100;

    public Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        // Configuration is looked up per interface ID on each call, and a missing store or a null
        // result both fall back to the defaults.
        var intelligenceConfig = _intelligenceConfig?.GetConfig(context.Message.InterfaceId)
            ?? new IntelligenceConfiguration();
        // When disabled, no task is started and LastDispatch keeps whatever it held from an
        // earlier message.
        if (!intelligenceConfig.Enabled)
        {
            return Task.CompletedTask;
        }

        // Capture all context data BEFORE the Task.Run closure.
        var capturedContent = context.Content;
        var capturedInterfaceId = context.Message.InterfaceId;
        var capturedMessageType = context.MessageType;
        var capturedStandard = context.Standard;
        var capturedSource = context.SendingApp;
        var capturedIssues = context.Validation.Issues;
        var capturedErrorCount = context.Validation.ErrorCount;
        var capturedEmitAlerts = context.EmitAlerts;

        // Fire-and-forget: intelligence analysis is best-effort and must not
        // block the pipeline.
        LastDispatch = Task.Run(async () =>
        {
            try
            {
                // A one-message snapshot: error rate is all-or-nothing, 100.0 when any error was
                // counted, otherwise 0.
                var sample = new MetricsSnapshot(
                    capturedInterfaceId, DateTime.UtcNow,
                    MessageVolume: 1, ErrorCount: capturedErrorCount,
                    ErrorRate: capturedErrorCount > 0 ? 100.0 : 0);
                // Baseline thresholds come from the per-interface configuration converted by
                // ToBaselineOptions, so they can differ between interfaces.
                var deviations = await _baselineService.CheckAgainstStoredBaselineAsync(
                    sample, intelligenceConfig.ToBaselineOptions()).ConfigureAwait(false);

                // Field-value drift observation.
                var fieldDrifts = await _fieldDriftService.ObserveAsync(
                    capturedInterfaceId, capturedMessageType, capturedStandard,
                    capturedContent, intelligenceConfig, capturedSource).ConfigureAwait(false);
                // Select is lazy, so drift classification runs only when the foreach below reaches
                // this part of the concatenation.
                var fieldDeviations = fieldDrifts.Select(d =>
                    _deviationClassifier.ClassifyFromFieldDrift(capturedInterfaceId, d));

                // Deviations are handled strictly one after another in a fixed order: those from
                // validation issues first, then those from baseline checks, then those from field
                // drift.
                foreach (var deviation in _deviationClassifier.Classify(
                             capturedInterfaceId, capturedContent, baseline: null!, validationErrors: capturedIssues)
                         .Concat(deviations.SelectMany(bd =>
                             _deviationClassifier.ClassifyFromBaselineDeviation(capturedInterfaceId, bd)))
                         .Concat(fieldDeviations))
                {
                    // Every deviation is recorded, whether or not it alerts; only the first tuple
                    // element, whether it is shown, is used here.
                    var (isShown, _) = await _fingerprintService.RecordDeviationAsync(
                        deviation, capturedInterfaceId).ConfigureAwait(false);

                    // A deviation ordered below Warning in DeviationSeverity is recorded but never
                    // alerted, as is any deviation the fingerprint service reports as not shown.
                    if (capturedEmitAlerts && isShown && deviation.Severity >= DeviationSeverity.Warning)
                    {
                        // CancellationToken.None is passed because the pipeline's token is not
                        // captured, so sending alerts is not tied to pipeline cancellation.
                        await RaiseDeviationAlertAsync(
                            deviation, capturedMessageType, capturedContent, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (Exception intEx)
            {
                // An exception from any step ends the loop, so deviations not yet reached for this
                // message are neither recorded nor alerted.
                _logger.LogDebug(intEx, "Intelligence pipeline skipped for {Interface}", capturedInterfaceId);
            }
        }, CancellationToken.None);

        // Return immediately — pipeline proceeds to persistence & reporting.
        return Task.CompletedTask;
    }

    private async Task RaiseDeviationAlertAsync(
        ClassifiedDeviation deviation,
        string? messageType,
        string? originalMessage,
        CancellationToken ct)
    {
        // Builds one alert for a single deviation. The interface ID doubles as FilePath.
        // ErrorCount is 1 only for Critical and WarningCount is 1 only for Warning, so other
        // severities carry 0 and 0.
        var alert = new LoftAlert
        {
            FilePath = deviation.InterfaceId,
            Severity = deviation.Severity.ToString(),
            Summary = $"{deviation.FieldPath} drift: {deviation.ExpectedPattern} → {deviation.ObservedPattern}",
            Timestamp = DateTime.UtcNow,
            ErrorCount = deviation.Severity == DeviationSeverity.Critical ? 1 : 0,
            WarningCount = deviation.Severity == DeviationSeverity.Warning ? 1 : 0,
            MessageType = messageType,
            AlertKind = "deviation",
            InterfaceId = deviation.InterfaceId,
            Details = { deviation.Description },
            StructuredDetails = new AlertStructuredDetails
            {
                OriginalMessage = originalMessage,
                ValidationErrors = new[]
                {
                    new AlertValidationIssue
                    {
                        // Exactly one validation issue is attached, located at the deviation's
                        // field path, with a fixed rule ID.
                        Location = deviation.FieldPath,
                        Severity = deviation.Severity.ToString(),
                        Message = $"{deviation.FieldPath}: {deviation.ExpectedPattern} -> {deviation.ObservedPattern}",
                        RuleId = "LOFT-FIELD-DRIFT"
                    }
                }
            }
        };

        // Route through alert providers.
        await _alertRegistry.SendAlertToAllAsync(alert, ct).ConfigureAwait(false);
        // History is written only after the providers succeed; if SendAlertToAllAsync throws, the
        // exception reaches the catch in ExecuteAsync and no history entry is made.
        await _alertHistory.RecordAlertAsync(alert).ConfigureAwait(false);
    }
}
