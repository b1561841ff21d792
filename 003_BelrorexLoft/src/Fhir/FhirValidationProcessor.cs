using Belrorex.Core.Infrastructure.Standards.FHIR.R4;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Metrics;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Fhir;

/// <summary>
/// Shared FHIR resource validation processor, usable by both
/// FHIR REST and MLLP channel paths. Validates resources, records metrics,
/// and dispatches alerts on validation failure.
/// </summary>
public sealed class FhirValidationProcessor
{
    private readonly IFHIRValidator _validator;
    private readonly ILoftMetricsStore _metricsStore;
    private readonly IAlertProviderRegistry _alertRegistry;
    private readonly ILogger<FhirValidationProcessor> _logger;

    public FhirValidationProcessor(
        IFHIRValidator validator,
        ILoftMetricsStore metricsStore,
        IAlertProviderRegistry alertRegistry,
        ILogger<FhirValidationProcessor> logger)
    {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _metricsStore = metricsStore ?? throw new ArgumentNullException(nameof(metricsStore));
        _alertRegistry = alertRegistry ?? throw new ArgumentNullException(nameof(alertRegistry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Validate a FHIR resource and record metrics/alerts. Channel-agnostic,
    /// can be called from REST endpoint or MLLP channel code.
    /// </summary>
    /// <param name="interfaceId">Interface identifier for metrics tracking</param>
    /// <param name="resourceJson">JSON serialized FHIR resource</param>
    /// <param name="resourceType">FHIR resource type (e.g., "Patient", "Observation")</param>
    /// <param name="ct">Cancellation token</param>
    public async Task ValidateResourceAsync(
        string interfaceId,
        string resourceJson,
        string resourceType,
        CancellationToken ct = default)
    {
        // The cancellation token is not passed to the validator or the metrics store; only alert
        // dispatch observes it.
        var validationResult = await _validator.ValidateResourceAsync(resourceJson, resourceType);

        // Construct file path for metrics tracking (follows existing convention)
        var filePath = $"fhir://{interfaceId}/{resourceType}";

        // Success needs both the call to succeed and the resource to be valid, so a validator
        // failure and an invalid resource both take the error branch.
        if (validationResult.IsSuccess && validationResult.Value.IsValid)
        {
            // Record success
            await _metricsStore.RecordSuccessAsync(filePath, resourceType);
            _logger.LogDebug(
                "FHIR validation passed for {ResourceType} on {InterfaceId}",
                resourceType, interfaceId);
        }
        else
        {
            // Extract errors and warnings
            var errorCount = validationResult.IsSuccess ? validationResult.Value.Errors.Count : 1;
            // A failed validator call counts as one error and no warnings, so the alert still
            // reports a nonzero error count.
            var warningCount = validationResult.IsSuccess ? validationResult.Value.Warnings.Count : 0;

            // Record error
            await _metricsStore.RecordErrorAsync(filePath, errorCount, resourceType);

            // Build alert details from validation errors
            var details = new List<string>();
            // Per-issue detail lines exist only when validation ran; otherwise the single detail
            // is the validator's error message.
            if (validationResult.IsSuccess)
            {
                foreach (var error in validationResult.Value.Errors)
                {
                    // Only errors go into the details; warnings are counted but not listed.
                    details.Add($"[{error.Severity}] {error.Code}: {error.Message} (at {error.Path})");
                }
            }
            else
            {
                details.Add($"Validation failed: {validationResult.Error.Message}");
            }

            // Build and dispatch alert
            var alert = new LoftAlert
            {
                FilePath = filePath,
                Severity = "ERROR",
                Summary = $"FHIR {resourceType} validation failed with {errorCount} error(s) on {interfaceId}",
                Timestamp = DateTime.UtcNow,
                ErrorCount = errorCount,
                WarningCount = warningCount,
                MessageType = resourceType,
                SendingApplication = interfaceId,
                Details = details
            };

            _logger.LogWarning(
                "FHIR validation failed for {ResourceType} on {InterfaceId}: {ErrorCount} errors",
                resourceType, interfaceId, errorCount);

            // The alert goes out after metrics and logging, so a failing alert provider does not
            // stop the error from being recorded.
            await _alertRegistry.SendAlertToAllAsync(alert, ct);
        }
    }
}
