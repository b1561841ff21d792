/*
 * Takes a commissioned-assertion-set artifact from JSON into a locally stored commissioning
 * record, then manages that record's ownership, dependencies and lifecycle. Import parses the
 * artifact and runs the acceptance evaluator against the supported schema range, the trusted key
 * and the installed package locks. It then checks the set id, the owner, the credential binding
 * and whether the id is already taken, and only then saves an Active record. Every later change
 * loads the record, builds a modified copy with a `with` expression, and passes both to
 * SaveIfUnchanged, with the loaded record as the expected prior value. Within this class, Revoked
 * is never a source state, so no operation here moves a revoked record to another state.
 */
using Belrorex.Core;
using Belrorex.Core.Application.Services.Conformance.Readiness;
using Belrorex.Core.Domain.Conformance.Readiness;
using Belrorex.Loft.Commissioning.Reachability;

namespace Belrorex.Loft.Commissioning;

/// <summary>
/// Imports commissioned assertion sets and manages their ownership, credential binding,
/// lifecycle state, and declared dependencies.
/// </summary>
public sealed class LoftCommissionService : ILoftCommissionService
{
    /// <summary>
    /// The commissioned-artifact schema range this version accepts.
    /// </summary>
    public const int MinimumSupportedArtifactSchemaVersion = 1;
    /// <summary>
    /// Minimum and maximum are both 1, so schema version 1 is the only one in the range handed to
    /// the acceptance evaluator.
    /// </summary>
    public const int MaximumSupportedArtifactSchemaVersion = 1;

    private readonly ILoftCommissionStore _store;
    private readonly CommissionedArtifactAcceptanceEvaluator _acceptance;
    private readonly ICommissionedAssertionAuthorizer _authorizer;
    private readonly IDependencyTargetGuard _dependencyTargets;

    public LoftCommissionService(
        ILoftCommissionStore store,
        CommissionedArtifactAcceptanceEvaluator acceptance,
        ICommissionedAssertionAuthorizer authorizer,
        IDependencyTargetGuard? dependencyTargets = null)
    {
        _store = store;
        _acceptance = acceptance;
        _authorizer = authorizer;
        // When no guard is injected, a default DependencyTargetGuard validates declared
        // dependencies.
        _dependencyTargets = dependencyTargets ?? new DependencyTargetGuard();
    }

    public Result<LoftCommission> Import(string artifactJson, LoftCommissionImportRequest request, DateTimeOffset asOfUtc)
    {
        // A null request throws, while every problem with the artifact or the request's contents
        // comes back as a Failure result.
        ArgumentNullException.ThrowIfNull(request);

        // Null, empty and whitespace-only text are refused here, before any parsing is attempted.
        if (string.IsNullOrWhiteSpace(artifactJson))
        {
            return Failure("LOFT_COMMISSION_ARTIFACT_UNREADABLE", "The artifact is empty.");
        }

        CommissionedAssertionSet artifact;
        try
        {
            artifact = CommissionedAssertionSet.FromJson(artifactJson);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or ArgumentException or NotSupportedException)
        {
            // Only JSON, argument and not-supported exceptions become this failure, and the
            // parser's message is appended. Any other exception type propagates to the caller.
            return Failure("LOFT_COMMISSION_ARTIFACT_UNREADABLE", "The file is not a readable commissioned-assertion-set-v1 artifact: " + exception.Message);
        }

        // Acceptance runs before the set id, owner or credential are checked, so a refused
        // artifact is reported as refused even when those fields are also bad.
        var acceptance = _acceptance.Evaluate(
            artifact,
            asOfUtc,
            MinimumSupportedArtifactSchemaVersion,
            MaximumSupportedArtifactSchemaVersion,
            request.TrustedKeyId,
            request.TrustedPublicKeyBase64,
            request.InstalledPackageLocks);

        if (!acceptance.IsAccepted)
        {
            // Every acceptance failure is joined with single spaces, for example "[A] first [B]
            // second".
            return Failure(
                "LOFT_COMMISSION_ARTIFACT_REFUSED",
                "The artifact was refused: " + string.Join(" ", acceptance.Failures.Select(f => $"[{f.Code}] {f.Detail}")));
        }

        // The set id becomes the CommissionId and the record name in the store, so it must pass
        // the local naming check.
        if (!LoftCommissionIds.IsSafe(artifact.SetId))
        {
            return Failure("LOFT_COMMISSION_SET_ID_UNSAFE", $"The artifact's set id '{artifact.SetId}' is not usable as a local record name. Letters, digits, hyphen, underscore, and period only.");
        }

        if (string.IsNullOrWhiteSpace(request.Owner) || string.IsNullOrWhiteSpace(request.Contact))
        {
            return Failure("LOFT_COMMISSION_OWNER_REQUIRED", "An owner and a way to reach them are required: a commissioning nobody owns produces alerts nobody answers.");
        }

        // The credential is bound before the duplicate check, so a credential error is reported
        // even when the id is already imported.
        var credential = BindCredential(artifact, request, asOfUtc);
        if (credential.IsFailure)
        {
            return Result<LoftCommission>.Failure(credential.Error);
        }

        // Importing the same set id twice would silently overwrite the earlier commissioning.
        if (_store.Exists(artifact.SetId))
        {
            return Failure("LOFT_COMMISSION_DUPLICATE", $"A commissioning is already imported under id '{artifact.SetId}'. Revoke it before importing a re-commissioned set under the same id.");
        }

        // Owner and contact are trimmed, and a blank escalation contact is stored as null.
        // Credential is null for an open endpoint.
        var commission = new LoftCommission
        {
            CommissionId = artifact.SetId,
            ImportedAtUtc = asOfUtc,
            Artifact = artifact,
            Ownership = new LoftCommissionOwnership
            {
                Owner = request.Owner.Trim(),
                Contact = request.Contact.Trim(),
                EscalationContact = string.IsNullOrWhiteSpace(request.EscalationContact) ? null : request.EscalationContact.Trim(),
                AssignedAtUtc = asOfUtc,
            },
            Credential = credential.Value,
            State = LoftCommissionState.Active,
            StateChangedAtUtc = asOfUtc,
        };

        // A null expected value is passed because the record is new at this point.
        return _store.SaveIfUnchanged(commission, expected: null);
    }

    public Result<IReadOnlyList<LoftCommission>> List() => _store.List();

    public Result<LoftCommission> Get(string commissionId) => _store.Get(commissionId);

    public Result<LoftCommissionInventory> Inventory(string commissionId, DateTimeOffset asOfUtc)
    {
        var commission = _store.Get(commissionId);
        if (commission.IsFailure)
        {
            return Result<LoftCommissionInventory>.Failure(commission.Error);
        }

        // The record is passed to the authorizer whatever its state. Only a failed store read is
        // turned into a failure here.
        return Result<LoftCommissionInventory>.Success(_authorizer.Authorize(commission.Value, asOfUtc));
    }

    /// <summary>
    /// Pausing is allowed only from Active, and the reason is stored on the record.
    /// </summary>
    public Result<LoftCommission> Pause(string commissionId, string reason, DateTimeOffset asOfUtc)
        => Transition(commissionId, LoftCommissionState.Paused, reason, asOfUtc, from: [LoftCommissionState.Active]);

    /// <summary>
    /// Resume passes a null reason, so the pause reason is cleared when the record returns to
    /// Active.
    /// </summary>
    public Result<LoftCommission> Resume(string commissionId, DateTimeOffset asOfUtc)
        => Transition(commissionId, LoftCommissionState.Active, reason: null, asOfUtc, from: [LoftCommissionState.Paused]);

    /// <summary>
    /// Revoke is accepted from every state except Revoked itself.
    /// </summary>
    public Result<LoftCommission> Revoke(string commissionId, string reason, DateTimeOffset asOfUtc)
        => Transition(commissionId, LoftCommissionState.Revoked, reason, asOfUtc, from: [LoftCommissionState.Active, LoftCommissionState.Paused, LoftCommissionState.Expired]);

    public Result<LoftCommission> Assign(string commissionId, string owner, string contact, string? escalationContact, DateTimeOffset asOfUtc)
    {
        // The owner and contact are validated before the store is read, so blank input never
        // causes a lookup.
        if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(contact))
        {
            return Failure("LOFT_COMMISSION_OWNER_REQUIRED", "An owner and a way to reach them are required.");
        }

        var commission = _store.Get(commissionId);
        if (commission.IsFailure)
        {
            return commission;
        }

        // The whole ownership block is replaced, including a fresh AssignedAtUtc. The state is not
        // checked, so a revoked or expired record can still be reassigned.
        var assigned = commission.Value with
        {
            Ownership = new LoftCommissionOwnership
            {
                Owner = owner.Trim(),
                Contact = contact.Trim(),
                EscalationContact = string.IsNullOrWhiteSpace(escalationContact) ? null : escalationContact.Trim(),
                AssignedAtUtc = asOfUtc,
            },
        };

        return _store.SaveIfUnchanged(assigned, commission.Value);
    }

    public Result<LoftCommission> DeclareDependency(string commissionId, LoftDependency dependency)
    {
        ArgumentNullException.ThrowIfNull(dependency);

        // Refused at declaration, so an unsafe target is never written.
        var validated = _dependencyTargets.Validate(dependency);
        if (validated.IsFailure)
        {
            return Result<LoftCommission>.Failure(validated.Error);
        }

        var commission = _store.Get(commissionId);
        if (commission.IsFailure)
        {
            return commission;
        }

        // This is an upsert keyed by DependencyId with ordinal comparison. Any entry with the same
        // id is dropped, the new one is appended, and the list is sorted. For example, existing
        // [a, c] plus b gives [a, b, c], and declaring c again replaces the old c.
        var dependencies = commission.Value.Dependencies
            .Where(existing => !string.Equals(existing.DependencyId, validated.Value.DependencyId, StringComparison.Ordinal))
            .Append(validated.Value)
            .OrderBy(d => d.DependencyId, StringComparer.Ordinal)
            .ToArray();

        return _store.SaveIfUnchanged(commission.Value with { Dependencies = dependencies }, commission.Value);
    }

    public Result<LoftCommission> ForgetDependency(string commissionId, string dependencyId)
    {
        var commission = _store.Get(commissionId);
        if (commission.IsFailure)
        {
            return commission;
        }

        var remaining = commission.Value.Dependencies
            .Where(existing => !string.Equals(existing.DependencyId, dependencyId, StringComparison.Ordinal))
            .ToArray();

        // When the filter removes nothing, the lengths match and the id is reported as not found.
        // For example, 3 declared and 3 remaining means no match.
        if (remaining.Length == commission.Value.Dependencies.Count)
        {
            return Failure("LOFT_DEPENDENCY_NOT_FOUND", $"No dependency is declared as '{dependencyId}' under commissioning '{commissionId}'.");
        }

        return _store.SaveIfUnchanged(commission.Value with { Dependencies = remaining }, commission.Value);
    }

    public Result<IReadOnlyList<LoftCommission>> SweepExpired(DateTimeOffset asOfUtc)
    {
        // Expiry is applied only by this sweep, and no other method here sets the Expired state.
        var listed = _store.List();
        if (listed.IsFailure)
        {
            return listed;
        }

        var expired = new List<LoftCommission>();
        foreach (var commission in listed.Value)
        {
            if (commission.State != LoftCommissionState.Active)
            {
                continue;
            }

            // An artifact with no expiry never expires. Expiry is strict: at asOfUtc equal to
            // expiresAt the record stays Active, and it expires only after that instant.
            if (commission.Artifact.ExpiresAtUtc is not { } expiresAt || asOfUtc <= expiresAt)
            {
                continue;
            }

            var withdrawn = commission with
            {
                State = LoftCommissionState.Expired,
                StateChangedAtUtc = asOfUtc,
                StateReason = $"The commissioning expired at {expiresAt:O}.",
            };

            // The first failed save stops the sweep and returns only the error. Records already
            // expired earlier in the loop remain saved.
            var saved = _store.SaveIfUnchanged(withdrawn, commission);
            if (saved.IsFailure)
            {
                return Result<IReadOnlyList<LoftCommission>>.Failure(saved.Error);
            }

            expired.Add(saved.Value);
        }

        // Only the records this call moved to Expired are returned, and an empty list means
        // nothing lapsed.
        return Result<IReadOnlyList<LoftCommission>>.Success(expired);
    }

    private static Result<LoftCredentialBinding?> BindCredential(
        CommissionedAssertionSet artifact,
        LoftCommissionImportRequest request,
        DateTimeOffset asOfUtc)
    {
        // An endpoint with no credential block is treated as the open scheme None.
        var scheme = artifact.Endpoint.Credential?.Scheme ?? CommissionedCredentialScheme.None;
        // The key is trimmed, so a whitespace-only key counts as missing.
        var key = request.CredentialSecureStoreKey?.Trim();

        if (scheme == CommissionedCredentialScheme.None)
        {
            // An open endpoint refuses a supplied key instead of ignoring it.
            if (!string.IsNullOrEmpty(key))
            {
                return Result<LoftCredentialBinding?>.Failure(Error.Create(
                    "LOFT_COMMISSION_CREDENTIAL_NOT_REQUIRED",
                    $"Endpoint '{artifact.Endpoint.EndpointId}' is commissioned as open; a credential reference would not be used."));
            }

            return Result<LoftCredentialBinding?>.Success(null);
        }

        if (string.IsNullOrEmpty(key))
        {
            // The artifact's credential label is added in parentheses only when it is non-empty.
            return Result<LoftCredentialBinding?>.Failure(Error.Create(
                "LOFT_COMMISSION_CREDENTIAL_REQUIRED",
                $"Endpoint '{artifact.Endpoint.EndpointId}' authenticates with {scheme}. Bind a local secure-store key for it" +
                (artifact.Endpoint.Credential?.Label is { Length: > 0 } label ? $" ({label})." : ".")));
        }

        // A secure-store key is a lookup handle. A value shaped like a secret means an operator
        // pasted the password instead of the key, and that belongs nowhere near a record.
        if (EvidenceRedaction.ContainsCredentialMaterial(key))
        {
            return Result<LoftCredentialBinding?>.Failure(Error.Create(
                "LOFT_COMMISSION_CREDENTIAL_SECRET_DETECTED",
                "The secure-store key looks like credential material. Supply the lookup handle for the entry, not the secret it holds."));
        }

        // The stored binding holds only the scheme, the lookup key and the optional trimmed label,
        // with the time of binding.
        return Result<LoftCredentialBinding?>.Success(new LoftCredentialBinding
        {
            Scheme = scheme,
            SecureStoreKey = key,
            Label = string.IsNullOrWhiteSpace(request.CredentialLabel) ? null : request.CredentialLabel.Trim(),
            BoundAtUtc = asOfUtc,
        });
    }

    private Result<LoftCommission> Transition(
        string commissionId,
        LoftCommissionState target,
        string? reason,
        DateTimeOffset asOfUtc,
        IReadOnlyList<LoftCommissionState> from)
    {
        var current = _store.Get(commissionId);
        if (current.IsFailure)
        {
            return current;
        }

        var commission = current.Value;
        // The current state must appear in the caller's allowed list. For example, pausing a
        // revoked record fails with "A revoked commissioning cannot become paused."
        if (!from.Contains(commission.State))
        {
            return Failure("LOFT_COMMISSION_STATE_CONFLICT", $"A {commission.State.ToString().ToLowerInvariant()} commissioning cannot become {target.ToString().ToLowerInvariant()}.");
        }

        // Each transition overwrites StateReason, and a blank reason becomes null.
        var transitioned = commission with
        {
            State = target,
            StateChangedAtUtc = asOfUtc,
            StateReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
        };

        return _store.SaveIfUnchanged(transitioned, commission);
    }

    /// <summary>
    /// This wraps a code and message as a failed Result of LoftCommission, for use by the methods
    /// that return that type.
    /// </summary>
    private static Result<LoftCommission> Failure(string code, string message)
        => Result<LoftCommission>.Failure(Error.Create(code, message));
}
