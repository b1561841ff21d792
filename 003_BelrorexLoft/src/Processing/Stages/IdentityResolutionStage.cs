using Belrorex.Loft.Alerts;
using Belrorex.Loft.Anomaly;
using Belrorex.Loft.Identity;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Processing.Stages;

/// <summary>
/// Confirms the patient identifier a message carries against the interface's configured MPI.
///
/// A structurally valid identifier from the wrong assigning authority produces no validation error;
/// this stage reports it when the MPI does not recognize it.
///
/// Off by default. An interface without an MPI endpoint is skipped before any parsing happens, so a
/// site that has no MPI to consult pays nothing for this stage existing.
///
/// The lookup runs on a background task that only reports: a message is never held or failed because
/// the MPI is slow or down, and ingestion never waits on identity verification.
/// </summary>
public sealed class IdentityResolutionStage : ILoftProcessingStage
{
    private readonly IIdentityResolver _resolver;
    private readonly IAlertProviderRegistry _alertRegistry;
    private readonly IAlertHistorySink _alertHistory;
    private readonly ILogger<IdentityResolutionStage> _logger;

    /// <summary>
    /// The background task launched by the most recent ExecuteAsync, exposed so tests can run
    /// assertions after the report has been written rather than racing it.
    /// </summary>
    internal Task? LastDispatch { get; private set; }

    // One alert per unrecognized authority per interface, and one endpoint-outage alert per MPI. An
    // unrecognized authority or an endpoint that is down would otherwise be reported on every message.
    private readonly EpisodeLatch _identityLatch = new EpisodeLatch();
    /// <summary>
    /// Keyed by endpoint, so interfaces sharing one MPI share a single outage alert.
    /// </summary>
    private readonly EpisodeLatch _unreachableLatch = new EpisodeLatch();

    public IdentityResolutionStage(
        IIdentityResolver resolver,
        IAlertProviderRegistry alertRegistry,
        IAlertHistorySink alertHistory,
        ILogger<IdentityResolutionStage> logger)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _alertRegistry = alertRegistry ?? throw new ArgumentNullException(nameof(alertRegistry));
        _alertHistory = alertHistory ?? throw new ArgumentNullException(nameof(alertHistory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostValidation;
    public int Order => 120;

    public Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        // Reset first so an early return leaves no stale task from a previous message for tests to
        // await.
        LastDispatch = null;

        var endpoint = context.MpiEndpoint;
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return Task.CompletedTask;
        }

        // PID position is HL7 v2 idiom. A message of another standard that merely carries a PID-shaped
        // field is not a patient claim to find at PID-3.
        if (!string.Equals(context.Standard, "HL7v2", StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }

        // Parsing happens only after the endpoint and standard checks, so unconfigured interfaces
        // do no parsing work.
        var identity = ExtractIdentity(context.Content);
        if (identity is null)
        {
            return Task.CompletedTask;
        }

        var interfaceId = context.Message.InterfaceId;
        var controlId = ExtractField(context.Content, "MSH", 10);
        // Context values are captured now because the background task runs after the stage has
        // returned.
        var timeout = context.MpiTimeout;
        var emitAlerts = context.EmitAlerts;

        // Fire-and-forget: the lookup is network I/O and must never hold, slow, or fail the message.
        LastDispatch = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None keeps the lookup alive after the message's own processing
                // is cancelled; the timeout bounds it instead.
                var resolution = await _resolver.ResolveAsync(identity, endpoint, timeout, CancellationToken.None);
                switch (resolution.Outcome)
                {
                    case IdentityResolutionOutcome.Resolved:
                        // A successful lookup re-arms both latches, so a later failure for this
                        // interface and authority or this endpoint alerts again.
                        _identityLatch.Clear(IdentityKey(interfaceId, identity.Cx4Authority));
                        _unreachableLatch.Clear(endpoint);
                        break;

                    case IdentityResolutionOutcome.Unknown:
                        // An Unknown answer proves the MPI is reachable, so it ends any outage
                        // episode.
                        _unreachableLatch.Clear(endpoint);
                        if (emitAlerts)
                        {
                            await RaiseIdentityUnresolvedAsync(
                                interfaceId, identity, endpoint, controlId, resolution.Detail);
                        }
                        break;

                    // Unavailable clears neither latch; the identity latch stays as it was because
                    // an unreachable MPI says nothing about the authority.
                    case IdentityResolutionOutcome.Unavailable:
                        // Only the edge that trips the circuit is reported. Every message that keeps
                        // arriving during the outage sees the open circuit and stays silent, so a
                        // dead MPI is one alert rather than one alert per message.
                        if (emitAlerts && resolution.CircuitOpened)
                        {
                            await RaiseMpiUnreachableAsync(interfaceId, endpoint, resolution.Detail);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Resolver and alert failures are logged at debug only, so nothing from this task
                // can surface to the pipeline.
                _logger.LogDebug(ex, "Identity resolution skipped for {Interface}", interfaceId);
            }
        });

        return Task.CompletedTask;
    }

    private async Task RaiseIdentityUnresolvedAsync(
        string interfaceId,
        PatientIdentity identity,
        string endpoint,
        string? controlId,
        string detail)
    {
        // The latch suppresses repeats until a Resolved outcome for the same interface and
        // authority clears it.
        if (!_identityLatch.TryFire(IdentityKey(interfaceId, identity.Cx4Authority)))
        {
            return;
        }

        var alert = new LoftAlert
        {
            FilePath = interfaceId,
            Severity = "Critical",
            Summary = $"Unresolved patient identity on {interfaceId}: MPI does not recognize authority {identity.Cx4Authority}",
            Timestamp = DateTime.UtcNow,
            ErrorCount = 1,
            WarningCount = 0,
            AlertKind = "identity-unresolved",
            InterfaceId = interfaceId,
            Details =
            {
                $"PID-3.1 identifier: {identity.Id}",
                $"PID-3.4 assigning authority: {identity.Cx4Authority}",
                $"MPI endpoint: {endpoint}",
                $"MSH-10 control ID: {controlId ?? "(absent)"}",
                detail,
                "The message is structurally valid, so no validator will flag it. Confirm the sending " +
                "system's assigning authority and patient mapping before this reaches a chart."
            }
        };

        // The alert is sent to providers before history is written, so a history failure still
        // leaves the alert delivered.
        await _alertRegistry.SendAlertToAllAsync(alert, CancellationToken.None);
        await _alertHistory.RecordAlertAsync(alert);
    }

    private async Task RaiseMpiUnreachableAsync(string interfaceId, string endpoint, string detail)
    {
        // Suppressed until a Resolved or Unknown outcome for this endpoint clears the latch.
        if (!_unreachableLatch.TryFire(endpoint))
        {
            return;
        }

        var alert = new LoftAlert
        {
            FilePath = interfaceId,
            Severity = "Warning",
            Summary = $"Identity verification suspended on {interfaceId}: MPI {endpoint} unreachable",
            Timestamp = DateTime.UtcNow,
            ErrorCount = 0,
            WarningCount = 1,
            AlertKind = "mpi-unreachable",
            InterfaceId = interfaceId,
            Details =
            {
                $"MPI endpoint: {endpoint}",
                detail,
                "Messages continue to flow and every other check still runs; only the identity check is " +
                "paused. Unverified identities are not reported as unknown."
            }
        };

        await _alertRegistry.SendAlertToAllAsync(alert, CancellationToken.None);
        await _alertHistory.RecordAlertAsync(alert);
    }

    /// <summary>
    /// A null interface ID gives a key starting with "|", so all interfaceless messages share one
    /// latch entry per authority.
    /// </summary>
    private static string IdentityKey(string? interfaceId, string authority) => $"{interfaceId}|{authority}";

    /// <summary>
    /// The identifier a message is filed under, for looking up in the MPI. PID-3 is a repeating CX list:
    /// take the identifier typed MR when one is present, else the first identifier that names an
    /// authority. An identifier with no authority cannot be compared with anything and is skipped.
    /// </summary>
    private static PatientIdentity? ExtractIdentity(string content)
    {
        var field = ExtractField(content, "PID", 3);
        if (string.IsNullOrWhiteSpace(field))
        {
            return null;
        }

        PatientIdentity? firstAnonymous = null;
        // Repetitions are split on '~' and empty ones dropped; e.g. "123^^^HOSP^PI~456^^^HOSP^MR"
        // yields 456 from HOSP because MR wins.
        foreach (var repetition in field.Split('~', StringSplitOptions.RemoveEmptyEntries))
        {
            var components = repetition.Split('^');
            var value = components.Length > 0 ? components[0].Trim() : string.Empty;
            var authority = components.Length > 3 ? components[3].Trim() : string.Empty;
            var typeCode = components.Length > 4 ? components[4].Trim() : string.Empty;

            if (value.Length == 0 || authority.Length == 0)
            {
                continue;
            }

            // PID-3.5 set to MR marks the medical record number; prefer it over other identifier types.
            if (typeCode.Equals("MR", StringComparison.OrdinalIgnoreCase))
            {
                return new PatientIdentity(value, authority);
            }

            // Only the first authority-bearing identifier is kept as the fallback; later non-MR
            // ones are ignored.
            firstAnonymous ??= new PatientIdentity(value, authority);
        }

        return firstAnonymous;
    }

    private static string? ExtractField(string content, string segmentName, int fieldNumber)
    {
        if (string.IsNullOrWhiteSpace(content) || fieldNumber < 1)
        {
            return null;
        }

        // Only the first line starting with the segment name is used, so for a repeated segment
        // only the first occurrence counts.
        var segment = content
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line => line.StartsWith(segmentName, StringComparison.Ordinal));

        if (segment is null)
        {
            return null;
        }

        var parts = segment.Split('|');
        // In MSH the field separator itself is MSH-1, so splitting on '|' shifts MSH fields down
        // by one; MSH-10 is parts[9], while PID-3 is parts[3].
        var index = segmentName.Equals("MSH", StringComparison.Ordinal) ? fieldNumber - 1 : fieldNumber;
        if (index < 0 || index >= parts.Length)
        {
            return null;
        }

        var rawField = parts[index];
        // An empty field is reported as null, the same as an absent one.
        return string.IsNullOrEmpty(rawField) ? null : rawField;
    }
}
