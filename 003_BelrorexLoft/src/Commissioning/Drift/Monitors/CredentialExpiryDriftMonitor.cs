using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Drift.Monitors;

/// <summary>
/// Watches the credential a commission's authenticated assertions ride with. Only local knowledge can age, so the
/// checks are that the local secure-store handle still resolves, that it has not passed its expiry, and that it is
/// inside the <see cref="RenewalHeadroom"/> renewal headroom; a registered client key's expiry is checked the same
/// way. <see cref="CoveredAssertionKinds"/> is <c>security</c> and <c>protocol</c>.
/// </summary>
public sealed class CredentialExpiryDriftMonitor : IMetadataDriftMonitor
{
    /// <summary>
    /// How soon before a locally known expiry the credential counts as expiring. Two weeks: the lead given for a
    /// registration renewal before a commissioned integration starts failing closed.
    /// </summary>
    public static readonly TimeSpan RenewalHeadroom = TimeSpan.FromDays(14);

    /// <inheritdoc />
    public string Family => "credential-expiry";

    /// <inheritdoc />
    public IReadOnlyList<string> CoveredAssertionKinds { get; } = ["security", "protocol"];

    /// <inheritdoc />
    public bool ObservesSurface(EndpointMetadataObservation observation) => observation.Credential is not null;

    /// <inheritdoc />
    public IReadOnlyList<MetadataDriftFinding> Compare(
        EndpointMetadataObservation baseline,
        EndpointMetadataObservation current,
        MetadataDriftContext context)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        List<MetadataDriftFinding> findings = new();
        CredentialExpiryObservation? credential = current.Credential;
        // Only the current credential decides whether anything is checked; the baseline supplies
        // prior values only. Scheme None means no credential is bound.
        if (credential is null || credential.Scheme == CommissionedCredentialScheme.None)
        {
            return findings;
        }

        // Return early: expiries of an entry that no longer resolves are not checked.
        if (!credential.SecureStoreEntryPresent)
        {
            // PriorValue is "resolvable" only when the baseline positively recorded the entry as
            // present; a missing baseline credential reads "unknown".
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_CREDENTIAL_UNRESOLVABLE",
                Classification = MetadataDriftClassification.Breaking,
                Summary =
                    $"The local secure-store entry bound for the {credential.Scheme} credential no longer " +
                    "resolves, so no authenticated check can run.",
                Subject = credential.Scheme.ToString(),
                PriorValue = baseline.Credential?.SecureStoreEntryPresent == true ? "resolvable" : "unknown",
                CurrentValue = "unresolvable",
            });
            return findings;
        }

        // The credential and client key are checked independently, so one sweep can raise an alert
        // for each.
        AddExpiry(
            findings,
            credential.ExpiresAtUtc,
            context.NowUtc,
            expiredSignal: "LOFT_DRIFT_CREDENTIAL_EXPIRED",
            expiringSignal: "LOFT_DRIFT_CREDENTIAL_EXPIRING_SOON",
            noun: $"The bound {credential.Scheme} credential",
            subject: credential.Scheme.ToString(),
            priorExpiry: baseline.Credential?.ExpiresAtUtc);

        AddExpiry(
            findings,
            credential.ClientKeyExpiresAtUtc,
            context.NowUtc,
            expiredSignal: "LOFT_DRIFT_CLIENT_KEY_EXPIRED",
            expiringSignal: "LOFT_DRIFT_CLIENT_KEY_EXPIRING_SOON",
            noun: "The registered client key",
            subject: "client key",
            priorExpiry: baseline.Credential?.ClientKeyExpiresAtUtc);

        return findings;
    }

    private void AddExpiry(
        List<MetadataDriftFinding> findings,
        DateTimeOffset? expiresAt,
        DateTimeOffset nowUtc,
        string expiredSignal,
        string expiringSignal,
        string noun,
        string subject,
        DateTimeOffset? priorExpiry)
    {
        // An unknown expiry raises nothing.
        if (expiresAt is not DateTimeOffset expiry)
        {
            return;
        }

        // An expiry exactly equal to now counts as expired, not expiring.
        if (expiry <= nowUtc)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = expiredSignal,
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"{noun} expired at {expiry:O}.",
                Subject = subject,
                PriorValue = Show(priorExpiry),
                CurrentValue = expiry.ToString("O"),
            });
            return;
        }

        // Inclusive bound, also Breaking. Example: expiry exactly 14 days after now is expiring;
        // 14 days plus one tick raises nothing.
        if (expiry - nowUtc <= RenewalHeadroom)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = expiringSignal,
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"{noun} expires at {expiry:O}, inside the {RenewalHeadroom.TotalDays:0} day renewal headroom.",
                Subject = subject,
                PriorValue = Show(priorExpiry),
                CurrentValue = expiry.ToString("O"),
            });
        }
    }

    /// <summary>
    /// "(none)" when the baseline held no expiry, or no credential at all.
    /// </summary>
    private static string Show(DateTimeOffset? value) => value?.ToString("O") ?? "(none)";
}
