namespace Belrorex.Loft.Commissioning.Drift;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// Removes credentials and freshness tokens from text before it leaves the host.
/// </summary>
public static class DriftValueRedactor
{
    /// <summary>What a redacted secret is replaced with — visibly, so a reader sees where.</summary>
    public const string Placeholder = "[redacted]";

    private static readonly string[] CredentialParameterNames =
    {
        // OAuth 2.0 / OIDC credentials and the signed parameters a callback or token response carries.
        "access_token", "refresh_token", "id_token", "token", "code", "client_secret",
        "client_assertion", "assertion", "state", "code_verifier",

        // Secrets and signatures that can ride in a URL.
        "private_key", "signature", "sig", "key", "apikey", "api_key",
    };

    /// <summary>
    /// The names have no word boundary before them, so a name inside a longer one is redacted too.
    /// For example, "my_token=x" matches "token=x".
    /// </summary>
    private static readonly Regex CredentialParameterPattern = new(
        "(?<name>" + string.Join('|', CredentialParameterNames) + ")=(?<value>[^&\\s\"']*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The eight-character minimum stops an ordinary word after "bearer" or "basic" in prose from
    /// being redacted.
    /// </summary>
    private static readonly Regex AuthorizationPattern = new(
        @"(?i)\b(bearer|basic|digest)\s+[A-Za-z0-9\-._~+/=]{8,}",
        RegexOptions.Compiled);

    // A compact JWS is three base64url segments; the third is its signature.
    private static readonly Regex CompactJwsPattern = new(
        @"\b[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b",
        RegexOptions.Compiled);

    private static readonly Regex UrlUserInfoPattern = new(
        @"(?<scheme>[a-zA-Z][a-zA-Z0-9+.\-]*://)[^/@\s]+@",
        RegexOptions.Compiled);

    /// <summary>Redacts a free-text value (an error column, a summary line).</summary>
    public static string? Redact(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Userinfo is removed first, before the other patterns rewrite the text around the "@".
        var redacted = UrlUserInfoPattern.Replace(value, "${scheme}" + Placeholder + "@");
        // The parameter name is kept and only the value is replaced, so a reader can still see
        // which parameter carried a secret.
        redacted = CredentialParameterPattern.Replace(redacted, "${name}=" + Placeholder);
        redacted = AuthorizationPattern.Replace(redacted, m => m.Groups[1].Value + " " + Placeholder);
        // Any dotted three-segment token of this shape goes, including non-JWS strings like long
        // dotted identifiers. The JWS is dropped whole, not only its signature.
        redacted = CompactJwsPattern.Replace(redacted, Placeholder);

        return redacted;
    }

    /// <summary>
    /// Redacts a finding's summary, its subject and both of its compared values.
    /// </summary>
    public static MetadataDriftFinding Redact(MetadataDriftFinding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);

        return finding with
        {
            Summary = Redact(finding.Summary) ?? finding.Summary,
            Subject = Redact(finding.Subject),
            PriorValue = Redact(finding.PriorValue),
            CurrentValue = Redact(finding.CurrentValue),
        };
    }
}
