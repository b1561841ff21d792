using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Core.Application.Services.Conformance.Readiness;

/// <summary>
/// Decides whether a commissioned artifact may be imported: its schema version is one this
/// build reads, its signature verifies under the key the operator trusts, it has not expired,
/// and every package it was graded under is installed here at the locked version and content.
/// Every check runs, so all refusals are reported together.
/// </summary>
public sealed class CommissionedArtifactAcceptanceEvaluator
{
    private readonly CommissionedArtifactSigner _signer;

    public CommissionedArtifactAcceptanceEvaluator(CommissionedArtifactSigner signer)
    {
        _signer = signer ?? throw new ArgumentNullException(nameof(signer));
    }

    public CommissionedArtifactAcceptance Evaluate(
        CommissionedAssertionSet artifact,
        DateTimeOffset asOfUtc,
        int minimumSchemaVersion,
        int maximumSchemaVersion,
        string? trustedKeyId,
        string? trustedPublicKeyBase64,
        IReadOnlyList<ArtifactLock>? installedPackageLocks)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        var failures = new List<CommissionedArtifactAcceptanceFailure>();

        if (artifact.SchemaVersion < minimumSchemaVersion || artifact.SchemaVersion > maximumSchemaVersion)
        {
            failures.Add(new("ARTIFACT_SCHEMA_UNSUPPORTED",
                $"Schema version {artifact.SchemaVersion} is outside the supported range {minimumSchemaVersion}-{maximumSchemaVersion}."));
        }

        if (artifact.Signature is null)
        {
            failures.Add(new("ARTIFACT_UNSIGNED", "The artifact carries no signature."));
        }
        else if (string.IsNullOrWhiteSpace(trustedKeyId) || string.IsNullOrWhiteSpace(trustedPublicKeyBase64))
        {
            failures.Add(new("ARTIFACT_TRUST_ANCHOR_MISSING",
                $"The artifact is signed by key '{artifact.Signature.KeyId}' and no trusted key was supplied to verify it."));
        }
        else if (!string.Equals(artifact.Signature.KeyId, trustedKeyId, StringComparison.Ordinal))
        {
            failures.Add(new("ARTIFACT_SIGNER_UNTRUSTED",
                $"The artifact is signed by key '{artifact.Signature.KeyId}', not the trusted key '{trustedKeyId}'."));
        }
        else if (!_signer.Verify(artifact, trustedPublicKeyBase64))
        {
            failures.Add(new("ARTIFACT_SIGNATURE_INVALID", "The signature does not verify under the trusted key."));
        }

        if (artifact.ExpiresAtUtc is { } expiresAt && asOfUtc > expiresAt)
        {
            failures.Add(new("ARTIFACT_EXPIRED", $"The artifact expired at {expiresAt:O}."));
        }

        var installed = installedPackageLocks ?? Array.Empty<ArtifactLock>();
        foreach (var locked in artifact.PackageLocks)
        {
            var here = installed.FirstOrDefault(l => string.Equals(l.PackageId, locked.PackageId, StringComparison.OrdinalIgnoreCase));
            if (here is null)
            {
                failures.Add(new("ARTIFACT_PACKAGE_NOT_INSTALLED", $"Package {locked.PackageId} {locked.Version} is not installed."));
            }
            else if (!string.Equals(here.Version, locked.Version, StringComparison.Ordinal))
            {
                failures.Add(new("ARTIFACT_PACKAGE_VERSION_MISMATCH",
                    $"Package {locked.PackageId} is installed at {here.Version}; the artifact was graded under {locked.Version}."));
            }
            else if (!string.Equals(here.Sha256, locked.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                failures.Add(new("ARTIFACT_PACKAGE_DIGEST_MISMATCH",
                    $"Package {locked.PackageId} {locked.Version} is installed with different content than the artifact was graded under."));
            }
        }

        return new CommissionedArtifactAcceptance(failures);
    }
}
