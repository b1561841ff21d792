/*
 * Pairs a version string with its kind; ToString yields the raw string.
 */
namespace Belrorex.Loft.Provenance;

public sealed record VersionToken(string Value, VersionTokenKind Kind)
{
    public const string DigestPrefix = "sha256:";
    /// <summary>
    /// Decided by Kind alone, not by Value's prefix.
    /// </summary>
    public bool IsDigest => Kind == VersionTokenKind.Digest;
    public override string ToString() => Value;
}
