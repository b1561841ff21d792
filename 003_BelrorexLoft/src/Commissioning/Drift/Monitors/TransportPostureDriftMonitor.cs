namespace Belrorex.Loft.Commissioning.Drift.Monitors;

/// <summary>
/// Reports a change to the observed transport posture: the negotiated TLS
/// version, the certificate presented, and the certificate's remaining
/// validity.
/// </summary>
/// <remarks>
/// <para>This monitor makes no outbound connection. It compares what a
/// previous observation of the surface recorded with what the observation
/// being judged recorded, and both came from a connection the explorer
/// already made for its own reasons.</para>
/// <para>A negotiated version that goes <i>down</i>, a certificate that stops
/// validating, and a certificate that expires are reported as breaking,
/// because each of them removes a security property this integration relied
/// on. A certificate that changes subject or issuer is reported as breaking,
/// because a CA switch is a supply-chain trust change that should not arrive
/// as an unremarkable refresh.</para>
/// </remarks>
public sealed class TransportPostureDriftMonitor : IMetadataDriftMonitor
{
    /// <summary>
    /// How far ahead of expiry a still-valid certificate is reported. The
    /// renewal this allows for is the whole point of observing expiry before
    /// it arrives, since by then the integration is down.
    /// </summary>
    public static readonly TimeSpan RenewalHeadroom = TimeSpan.FromDays(30);

    /// <summary>
    /// Copied into the Family of every finding this monitor emits, so all of its findings carry
    /// this exact string.
    /// </summary>
    public string Family => "transport-posture";

    /// <summary>
    /// Security and protocol: negotiating, trusting, and expiring a TLS
    /// certificate are not wire-format statements and are not asserted.
    /// </summary>
    public IReadOnlyList<string> CoveredAssertionKinds { get; } = ["security", "protocol"];

    /// <summary>An unobservable transport surface is outside this family.</summary>
    public bool ObservesSurface(EndpointMetadataObservation observation) => observation.Transport is not null;

    /// <summary>
    /// Compares the transport sections of two observations. If either side has no transport, the
    /// result is an empty list. A lost handshake returns that one finding alone. Otherwise
    /// protocol, trust, certificate identity and expiry are checked independently, so one call can
    /// return several findings.
    /// </summary>
    public IReadOnlyList<MetadataDriftFinding> Compare(
        EndpointMetadataObservation baseline,
        EndpointMetadataObservation current,
        MetadataDriftContext context)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        var findings = new List<MetadataDriftFinding>();
        var before = baseline.Transport;
        var now = current.Transport;

        // Compare does not rely on ObservesSurface having been called first; an unobserved side
        // simply produces nothing.
        if (before is null || now is null)
            return findings;

        // Only a completed-to-failed move is reported here. A handshake that starts completing
        // again falls through to the comparisons below.
        if (before.HandshakeCompleted && !now.HandshakeCompleted)
        {
            // Nothing else about the connection is comparable once it no
            // longer completes, and reporting protocol and certificate moves
            // from a handshake that never finished would describe an absence
            // as a change.
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_TRANSPORT_UNENCRYPTED",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The TLS handshake no longer completes: {now.HandshakeFailure ?? "no detail reported"}.",
                Subject = "tls handshake",
                PriorValue = before.NegotiatedProtocol,
                CurrentValue = now.HandshakeFailure ?? "handshake failed",
            });
            return findings;
        }

        if (!now.HandshakeCompleted)
        {
            // The baseline never completed either: there is no posture to move
            // from, so the connection failure detector owns this.
            return findings;
        }

        // The comparison is ordinal, so a change in letter case alone counts as a protocol change.
        // Only a move down the known order is breaking. "Tls13" to "Tls12" is breaking, while
        // "Tls12" to "Tls13", or any name outside the order, is non-breaking.
        if (!string.Equals(before.NegotiatedProtocol, now.NegotiatedProtocol, StringComparison.Ordinal))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_TLS_PROTOCOL_CHANGED",
                Classification = Downgraded(before.NegotiatedProtocol, now.NegotiatedProtocol)
                    ? MetadataDriftClassification.Breaking
                    : MetadataDriftClassification.Benign,
                Summary = $"The negotiated TLS protocol changed from {Show(before.NegotiatedProtocol)} "
                    + $"to {Show(now.NegotiatedProtocol)}.",
                Subject = "tls protocol",
                PriorValue = before.NegotiatedProtocol,
                CurrentValue = now.NegotiatedProtocol,
            });
        }

        // Only an explicit true-to-false move is reported. Null on either side means trust was not
        // determined and stays silent, as does a certificate that was already untrusted at
        // baseline.
        if (before.CertificateTrusted == true && now.CertificateTrusted == false)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_CERTIFICATE_UNTRUSTED",
                Classification = MetadataDriftClassification.Breaking,
                Summary = "The presented certificate no longer validates against a trusted chain and hostname.",
                Subject = now.CertificateSubject,
                PriorValue = "trusted",
                CurrentValue = "untrusted",
            });
        }

        // Thumbprints compare case-insensitively, so the same digest rendered in either case is
        // not a change. Subject and issuer compare ordinally, so a case change in either counts as
        // a trust change. A thumbprint that is null on one side only also counts as a change.
        if (!string.Equals(before.CertificateThumbprint, now.CertificateThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            // A change of subject or issuer is a trust change; the same
            // subject and issuer under a new thumbprint is a renewal, and a
            // renewal well before expiry is the healthy case.
            var trustChange = !string.Equals(before.CertificateIssuer, now.CertificateIssuer, StringComparison.Ordinal)
                || !string.Equals(before.CertificateSubject, now.CertificateSubject, StringComparison.Ordinal);

            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = trustChange
                    ? "LOFT_DRIFT_CERTIFICATE_AUTHORITY_CHANGED"
                    : "LOFT_DRIFT_CERTIFICATE_RENEWED",
                Classification = trustChange
                    ? MetadataDriftClassification.Breaking
                    : MetadataDriftClassification.Benign,
                Summary = trustChange
                    ? $"The certificate changed subject or issuer: {Show(before.CertificateSubject)} "
                        + $"issued by {Show(before.CertificateIssuer)} became {Show(now.CertificateSubject)} "
                        + $"issued by {Show(now.CertificateIssuer)}."
                    : "The certificate was renewed under the same subject and issuer, now valid until "
                        + $"{Show(now.CertificateNotAfter)}.",
                Subject = now.CertificateSubject,
                PriorValue = before.CertificateThumbprint,
                CurrentValue = now.CertificateThumbprint,
            });
        }

        // Expiry is judged from the current observation alone, not as a move from baseline. An
        // expired or expiring certificate is therefore reported on every comparison until it is
        // replaced.
        if (now.CertificateNotAfter is { } expires)
        {
            // Expired and expiring-soon are exclusive, and at exactly the NotAfter instant the
            // certificate already counts as expired.
            if (expires <= context.NowUtc)
            {
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_CERTIFICATE_EXPIRED",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"The presented certificate expired at {expires:O}.",
                    Subject = now.CertificateSubject,
                    PriorValue = Show(before.CertificateNotAfter),
                    CurrentValue = Show(expires),
                });
            }
            else if (expires - context.NowUtc <= RenewalHeadroom)
            {
                // The edge is inclusive: a NotAfter exactly 30 days after NowUtc is reported,
                // while 30 days and one second is not.
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_CERTIFICATE_EXPIRING_SOON",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"The presented certificate expires at {expires:O}, inside the "
                        + $"{RenewalHeadroom.TotalDays:0} day renewal headroom.",
                    Subject = now.CertificateSubject,
                    PriorValue = Show(before.CertificateNotAfter),
                    CurrentValue = Show(expires),
                });
            }
        }

        return findings;
    }

    private static bool Downgraded(string? before, string? after)
    {
        // .NET's enum order runs older to newer (Ssl2, Ssl3, Tls, Tls11,
        // Tls12, Tls13); a value that moves backwards along that order is a
        // downgrade, and one that cannot be ordered is treated as neither.
        string[] order = ["Ssl2", "Ssl3", "Tls", "Tls11", "Tls12", "Tls13"];
        var previous = Array.IndexOf(order, before);
        var next = Array.IndexOf(order, after);
        // Both names must be known. "Tls13" to "Tls12" is index 5 to 4 and returns true. A null, a
        // different casing such as "tls12", or any other spelling gives -1 and returns false.
        return previous >= 0 && next >= 0 && next < previous;
    }

    /// <summary>
    /// Null and empty both render as "(none)".
    /// </summary>
    private static string Show(string? value) => value is { Length: > 0 } ? value : "(none)";

    /// <summary>
    /// The round-trip format keeps the offset and full precision in the summary.
    /// </summary>
    private static string Show(DateTimeOffset? value) => value?.ToString("O") ?? "(none)";
}
