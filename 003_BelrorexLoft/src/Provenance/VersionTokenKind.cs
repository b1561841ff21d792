/*
 * Says whether a version token holds a literal value or a digest.
 */
namespace Belrorex.Loft.Provenance;

public enum VersionTokenKind
{
    Literal,
    Digest
}
