using System.Text.RegularExpressions;

namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// Recognises values shaped like credential material, so a secret pasted where a reference
/// belongs is refused rather than stored.
/// </summary>
public static partial class EvidenceRedaction
{
    /// <summary>
    /// True when the value looks like a secret rather than a reference to one: an Authorization
    /// header value, a JSON web token, a PEM key, a <c>password=</c>-style assignment, or a long
    /// opaque token mixing upper case, lower case and digits.
    /// </summary>
    public static bool ContainsCredentialMaterial(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (AuthorizationValue().IsMatch(value) || JsonWebToken().IsMatch(value) ||
            PemBlock().IsMatch(value) || SecretAssignment().IsMatch(value))
        {
            return true;
        }

        foreach (Match run in OpaqueRun().Matches(value))
        {
            var token = run.Value;
            if (token.Any(char.IsUpper) && token.Any(char.IsLower) && token.Any(char.IsDigit))
            {
                return true;
            }
        }

        return false;
    }

    [GeneratedRegex(@"^\s*(Bearer|Basic|Digest)\s+\S{8,}", RegexOptions.IgnoreCase)]
    private static partial Regex AuthorizationValue();

    [GeneratedRegex(@"eyJ[A-Za-z0-9_-]{4,}\.[A-Za-z0-9_-]{4,}\.[A-Za-z0-9_-]*")]
    private static partial Regex JsonWebToken();

    [GeneratedRegex(@"-----BEGIN [A-Z ]*(PRIVATE KEY|CERTIFICATE)-----")]
    private static partial Regex PemBlock();

    [GeneratedRegex(@"(password|passwd|pwd|secret|client_secret|token|api[_-]?key)\s*[:=]\s*\S+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretAssignment();

    [GeneratedRegex(@"[A-Za-z0-9+/=_-]{32,}")]
    private static partial Regex OpaqueRun();
}
