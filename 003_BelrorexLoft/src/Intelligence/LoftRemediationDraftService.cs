/*
 * Drafts an advisory remediation checklist for one open deviation fingerprint and stores it as a
 * single artifact. DraftAsync queries open fingerprints, optionally narrowed to one interface, and
 * SelectTarget picks one, either by exact key or by an urgency ranking. The chosen fingerprint
 * goes to the remediation service. Its output is combined with fixed rollback checks into a JSON
 * body, which StoreAsync writes to the artifact store. The returned tool result points at that
 * stored artifact; when no fingerprint qualifies, Unavailable builds a successful result with an
 * unavailable status, and service or store failures are passed back as failed results.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Artifacts;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Loft-side implementation of <c>loft.remediation-draft</c>: turns an open deviation fingerprint
/// into a reversible, advisory remediation CHECKLIST. The document is deliberately framed as a
/// DRAFT — attaching it to a review work item, applying an action, or silencing an alert are all
/// explicit human product actions and are NOT performed here. Storage is a single write to the
/// Loft-owned <c>evidence-pack</c> target.
/// </summary>
public sealed class LoftRemediationDraftService : ILoftRemediationDraftService
{
    /// <summary>
    /// Shared by the provenance written in StoreAsync and the machine payload returned from
    /// DraftAsync, so both name the same capability.
    /// </summary>
    private const string CapabilityId = "loft.remediation-draft";

    /// <summary>Fixed, non-sensitive rollback guidance; it is data, not an instruction to act.</summary>
    private static readonly IReadOnlyList<string> RollbackChecks = new[]
    {
        "Confirm the interface's current behavior against the stored baseline before any change.",
        "Verify no dependent downstream route relies on the current (drifted) shape.",
        "Keep a reversible snapshot of the interface configuration prior to any operator action."
    };

    /// <summary>
    /// One cached options instance serves both SerializeToElement calls, so the stored body and the
    /// machine payload follow the same camelCase naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly IFingerprintService _fingerprints;
    private readonly IRemediationService _remediation;
    private readonly ILumenArtifactStore _artifacts;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<LoftRemediationDraftService> _logger;

    public LoftRemediationDraftService(
        IFingerprintService fingerprints,
        IRemediationService remediation,
        ILumenArtifactStore artifacts,
        TimeProvider timeProvider,
        ILogger<LoftRemediationDraftService> logger)
    {
        // Each dependency is checked at construction, so a missing registration fails here rather
        // than partway through a draft.
        _fingerprints = fingerprints ?? throw new ArgumentNullException(nameof(fingerprints));
        _remediation = remediation ?? throw new ArgumentNullException(nameof(remediation));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<Result<LumenToolResult>> DraftAsync(
        LoftRemediationDraftRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Blank or whitespace interface ids become null and others are trimmed, so the query never
        // receives an empty or padded id. The fingerprint key is not trimmed and is matched
        // exactly as given.
        string? interfaceId = string.IsNullOrWhiteSpace(request.InterfaceId) ? null : request.InterfaceId.Trim();
        // Only open fingerprints are fetched. An explicit key that names a closed fingerprint, or
        // a fingerprint on another interface when an id is given, will therefore not be found.
        IReadOnlyList<DeviationFingerprint> open = await _fingerprints
            .GetFingerprintsAsync(new FingerprintQuery { InterfaceId = interfaceId, Status = FingerprintStatus.Open }, ct)
            .ConfigureAwait(false);

        // A null result covers both an empty open list and an explicit key with no match; there is
        // no fallback to the ranking when a given key misses.
        DeviationFingerprint? target = SelectTarget(open, request.FingerprintKey);
        // The no-match case is returned as a success whose tool status is Unavailable, so callers
        // must check that status and not only the result's success.
        if (target is null)
        {
            // Honest unavailability rather than a fabricated draft for a non-existent deviation.
            return Result<LumenToolResult>.Success(Unavailable(
                "LOFT_NO_OPEN_FINGERPRINT",
                string.IsNullOrWhiteSpace(request.FingerprintKey)
                    ? "No open deviation fingerprint is available to draft remediation for."
                    : $"No open deviation fingerprint matches the key '{request.FingerprintKey}'.",
                "Run the watch pipeline until a deviation is recorded, or pass an open fingerprint key."));
        }

        // The fingerprint's interface id is passed as the interface name in the remediation
        // context.
        Result<RemediationResult> remediation = await _remediation
            .GenerateRemediationAsync(target, new RemediationContext { InterfaceName = target.InterfaceId }, ct)
            .ConfigureAwait(false);
        // A remediation failure is passed straight through with its error, and nothing is stored.
        if (remediation.IsFailure)
            return Result<LumenToolResult>.Failure(remediation.Error);

        RemediationResult result = remediation.Value;

        // Type and Severity are converted with ToString so they appear as names rather than
        // numbers. rollbackChecks is the same three fixed lines for every draft.
        var body = JsonSerializer.SerializeToElement(new
        {
            schemaVersion = "1.0",
            producer = "loft-remediation-draft",
            boundary = "draft-not-applied",
            // An explicit, machine-checkable marker so a consumer can never mistake this for an action.
            notPersistedAsApplied = "This is an advisory DRAFT. Applying it, enqueueing it into the human " +
                                    "review queue, or silencing an alert are explicit human product actions " +
                                    "outside the assistant — Lumen never mutates a live interface.",
            target = new
            {
                fingerprintKey = target.FingerprintKey,
                interfaceId = target.InterfaceId,
                deviationType = target.Type.ToString(),
                fieldPath = target.FieldPath,
                severity = target.Severity.ToString(),
                occurrences = target.OccurrenceCount,
                firstSeenAt = target.FirstSeenAt,
                lastSeenAt = target.LastSeenAt
            },
            draft = new
            {
                explanation = result.Explanation,
                likelyRootCause = result.LikelyRootCause,
                recommendedSteps = result.RecommendedSteps,
                referencedStandard = result.Hl7SpecReferences,
                confidence = result.Confidence,
                aiEnriched = result.AiEnriched
            },
            approvalKeyPlaceholder = new { owner = "unassigned", status = "pending-human-review" },
            rollbackChecks = RollbackChecks
        }, JsonOptions);

        // Storage happens only after the body is complete. If the write fails, the whole call
        // fails and no result references an artifact.
        Result<LumenArtifactReference> stored = await StoreAsync(body, ct).ConfigureAwait(false);
        if (stored.IsFailure)
            return Result<LumenToolResult>.Failure(stored.Error);

        // The one stored artifact id is repeated in Artifacts, Evidence and Verification, so each
        // part points at the same draft. The machine payload reports only the count of recommended
        // steps. VerifiedAtUtc comes from the injected TimeProvider, so tests can pin the clock.
        return Result<LumenToolResult>.Success(new LumenToolResult
        {
            Status = LumenToolResultStatus.Completed,
            SafeSummary = $"Drafted a remediation checklist for the {target.Severity} '{target.Type}' deviation on " +
                          $"'{target.FieldPath}' ({target.OccurrenceCount} occurrence(s)). It is a DRAFT — applying it or " +
                          "enqueueing it into the review queue is an explicit human product action.",
            Machine = JsonSerializer.SerializeToElement(new
            {
                capability = CapabilityId,
                fingerprintKey = target.FingerprintKey,
                recommendedSteps = result.RecommendedSteps.Count,
                aiEnriched = result.AiEnriched,
                applied = false,
                productActionTaken = false
            }, JsonOptions),
            Artifacts = new[] { stored.Value },
            Evidence = new[] { new LumenEvidenceReference { ArtifactId = stored.Value.ArtifactId, Relationship = "remediation-draft" } },
            Citations = new[] { new LumenCitation { Label = "Deviation fingerprint", Target = $"loft://fingerprint/{target.FingerprintKey}" } },
            Verification = new LumenVerification
            {
                Status = LumenVerificationStatus.SemanticallyVerified,
                VerifiedAtUtc = _timeProvider.GetUtcNow(),
                Summary = "The draft was assembled from the deterministic fingerprint and remediation analysis; " +
                          "it is not applied and carries no external-write effect.",
                EvidenceArtifactIds = new[] { stored.Value.ArtifactId }
            }
        });
    }

    /// <summary>
    /// Deterministic selection: an explicit key wins; otherwise the most operator-urgent open
    /// deviation (highest severity first, then most frequently recurring, then a stable key tie-break).
    /// </summary>
    private static DeviationFingerprint? SelectTarget(IReadOnlyList<DeviationFingerprint> open, string? fingerprintKey)
    {
        // Ordinal comparison means the key must match exactly, including case and any surrounding
        // spaces.
        if (!string.IsNullOrWhiteSpace(fingerprintKey))
            return open.FirstOrDefault(fingerprint => string.Equals(fingerprint.FingerprintKey, fingerprintKey, StringComparison.Ordinal));

        // Ranking follows the severity enum's underlying order, highest first. For example, two
        // fingerprints of equal severity with 5 and 3 occurrences yield the one with 5. If both
        // had 3, keys "a" and "b" compare ordinally and "a" wins, so the choice does not depend on
        // the order the query returned.
        return open
            .OrderByDescending(fingerprint => fingerprint.Severity)
            .ThenByDescending(fingerprint => fingerprint.OccurrenceCount)
            .ThenBy(fingerprint => fingerprint.FingerprintKey, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the store's result unchanged, so a failed write surfaces as the failure that
    /// DraftAsync checks.
    /// </summary>
    private async Task<Result<LumenArtifactReference>> StoreAsync(JsonElement body, CancellationToken ct)
    {
        // The draft is filed as a redacted evidence-pack artifact with no input artifact ids.
        // EngineVersion is null when the assembly carries no version.
        return await _artifacts.PutAsync(new LumenArtifactWriteRequest
        {
            ArtifactType = "remediation-draft",
            CodecId = "evidence-pack",
            CodecVersion = 1,
            DataClass = LumenDataClass.Redacted,
            Body = body,
            Provenance = new LumenArtifactProvenance
            {
                CapabilityId = CapabilityId,
                OperationRef = $"{nameof(ILoftRemediationDraftService)}.{nameof(DraftAsync)}",
                InputArtifactIds = Array.Empty<string>(),
                EngineVersion = typeof(LoftRemediationDraftService).Assembly.GetName().Version?.ToString()
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The reason text serves as both the safe summary and the unavailable reason, and no artifact,
    /// evidence or citation is attached.
    /// </summary>
    private static LumenToolResult Unavailable(string code, string reason, string remedy)
        => new()
        {
            Status = LumenToolResultStatus.Unavailable,
            SafeSummary = reason,
            Unavailable = new LumenUnavailableReason { Code = code, Reason = reason, Remedy = remedy },
            Verification = new LumenVerification { Status = LumenVerificationStatus.Unverified, Summary = "No draft was produced." }
        };
}
