/*
 * Bounds untrusted version and identity strings. Short input of an accepted shape is kept, and a
 * well-formed sha256 digest is lowercased. Anything else becomes the SHA-256 digest of the raw
 * text. Null, blank or overlong input yields null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Belrorex.Loft.Provenance;

/// <summary>Bounds and canonicalizes opaque version/object-generation tokens without parsing semantics.</summary>
public sealed class VersionTokenPolicy
{
    public const int MaxLiteralLength = 64;
    public const int MaxIdentityLength = 128;
    public const int MaxVersionInputLength = 1024 * 1024;
    public const int MaxIdentityInputLength = 4 * 1024;
    /// <summary>
    /// Accepts three shapes: a one- to four-part dotted number with an optional v or r prefix,
    /// prerelease, build and a :Learning, :Locked or :Deprecated suffix; a hyphenated GUID; or an
    /// ISO-style date-time. NonBacktracking keeps matching linear.
    /// </summary>
    private readonly Regex _version = new(@"\A(?:[vr]?[0-9]+(?:\.[0-9]+){0,3}(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?(?::(?:Learning|Locked|Deprecated))?|[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}|[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}(?::[0-9]{2}(?:\.[0-9]+)?)?Z?)\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    public VersionToken Normalize(string raw)
    {
        if (raw is null || raw.Length > MaxVersionInputLength || string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();
        if (IsDigest(value)) return new VersionToken(value.ToLowerInvariant(), VersionTokenKind.Digest);
        // For example, "v1.2.3" stays a literal, while "1.2.3 beta" fails the pattern and becomes
        // "sha256:" plus 64 hex digits. The digest is taken over the untrimmed raw text.
        return value.Length <= MaxLiteralLength && _version.IsMatch(value) ? new VersionToken(value, VersionTokenKind.Literal) : new VersionToken(Digest(raw), VersionTokenKind.Digest);
    }
    public string NormalizeIdentity(string raw)
    {
        if (raw is null || raw.Length > MaxIdentityInputLength || string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();
        if (IsDigest(value)) return value.ToLowerInvariant();
        // Identities keep only ASCII letters, digits, '-', '.' and '_', up to 128 characters; any
        // other character forces the digest form.
        return value.Length <= MaxIdentityLength && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? value : Digest(raw);
    }
    public ChangeSubject NormalizeSubject(ChangeSubject subject)
    {
        if (subject is null || !Enum.IsDefined(subject.Kind)) return null;
        var id = NormalizeIdentity(subject.SubjectId);
        string iface = subject.InterfaceId is null ? null : NormalizeIdentity(subject.InterfaceId);
        // An absent interface id stays null, but one that fails normalization rejects the whole
        // subject.
        return id is null || subject.InterfaceId is not null && iface is null ? null : subject with { InterfaceId = iface, SubjectId = id };
    }
    /// <summary>
    /// True for a normalized subject that names both its interface and its subject id.
    /// </summary>
    public bool HasValidSubject(ChangeSubject subject)
        => subject is not null && !string.IsNullOrEmpty(subject.InterfaceId) && !string.IsNullOrEmpty(subject.SubjectId);
    /// <summary>
    /// Re-normalizes a token that may come from outside this policy: a digest must be a
    /// well-formed digest (it is lowercased), a literal is normalized as raw text again.
    /// </summary>
    public bool TryNormalize(VersionToken version, out VersionToken normalized)
    {
        normalized = version is null ? null
            : version.Kind == VersionTokenKind.Digest
                ? (IsDigest(version.Value) ? new VersionToken(version.Value.ToLowerInvariant(), VersionTokenKind.Digest) : null)
                : Normalize(version.Value);
        return normalized is not null;
    }
    /// <summary>
    /// A digest is exactly "sha256:" followed by 64 hex digits of either case; MaxLiteralLength
    /// supplies the 64.
    /// </summary>
    private bool IsDigest(string text) => text.StartsWith("sha256:", StringComparison.Ordinal) && text.Length == "sha256:".Length + MaxLiteralLength && text.AsSpan("sha256:".Length).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;
    private string Digest(string raw) => "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
}
