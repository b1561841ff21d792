/*
 * Holds a protected state as one integer version and four strings.
 */
namespace Belrorex.Migrate.Resume;

/// <summary>
/// Record equality compares all five members by value.
/// </summary>
public sealed record ProtectedDeidentificationState(
    int Version,
    string KeyId,
    string Nonce,
    string Ciphertext,
    string Tag);
