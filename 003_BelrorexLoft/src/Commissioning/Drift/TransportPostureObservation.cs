namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// The result of attempting a real TLS handshake against an org's origin
/// host — drift detection learns what the origin actually negotiates rather
/// than trusting an assumed posture.
/// </summary>
public sealed record TransportPostureObservation
{
    /// <summary>The scheme that was checked, for example `https`.</summary>
    public required string Scheme { get; init; }

    /// <summary>False when no handshake was possible — plaintext origin, bad hostname, or unreachable.</summary>
    public required bool HandshakeCompleted { get; init; }

    /// <summary>
    /// Why the handshake did not complete, when it did not. Null when
    /// <see cref="HandshakeCompleted"/> is true.
    /// </summary>
    public string? HandshakeFailure { get; init; }

    public string? NegotiatedProtocol { get; init; }

    /// <summary>True when the server's certificate chain validated against the platform trust store.</summary>
    public bool? CertificateTrusted { get; init; }

    public string? CertificateSubject { get; init; }

    public string? CertificateIssuer { get; init; }

    /// <summary>
    /// Compare this thumbprint, not subject or issuer, to tell whether the origin's certificate
    /// itself changed.
    /// </summary>
    public string? CertificateThumbprint { get; init; }

    public DateTimeOffset? CertificateNotAfter { get; init; }

    /// <summary>
    /// Only Scheme is set here. HandshakeCompleted is false, and HandshakeFailure and every
    /// certificate field stay null.
    /// </summary>
    public static TransportPostureObservation NotAttempted(string scheme) =>
        new() { Scheme = scheme, HandshakeCompleted = false };
}
