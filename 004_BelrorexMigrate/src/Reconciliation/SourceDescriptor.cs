namespace Belrorex.Migrate.Reconciliation;

/// <summary>
/// Identity of the source backend a report describes.
/// </summary>
/// <param name="Kind">
/// Short backend kind string. Allowed values: <c>backend-service</c>,
/// <c>sql-on-fhir</c>.
/// </param>
/// <param name="ConnectionFingerprint">
/// Stable, redacted, deterministic identifier of the source (e.g.
/// SHA-256 of host + scheme + signing-key thumbprint). Must not
/// contain passwords, key contents, or other secrets.
/// </param>
public sealed record SourceDescriptor(string Kind, string ConnectionFingerprint);
