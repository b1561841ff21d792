using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Belrorex.Core.Domain.Intelligence;

/// <summary>
/// A short-lived copy of a provider secret. The holder reads it while the lease runs and disposes it
/// after use, which zeroes the copy.
/// </summary>
public sealed class CredentialLease : IDisposable
{
    private char[]? _material;

    private CredentialLease(char[] material, string version, DateTimeOffset issuedAt, DateTimeOffset expiresAt)
    {
        _material = material;
        Version = version;
        IssuedAt = issuedAt;
        ExpiresAt = expiresAt;
    }

    public string Version { get; }
    public DateTimeOffset IssuedAt { get; }
    public DateTimeOffset ExpiresAt { get; }

    /// <summary>The secret; empty after disposal.</summary>
    public ReadOnlySpan<char> Material => _material ?? [];

    /// <summary>True when the lease has run out at <paramref name="now"/>.</summary>
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;

    /// <summary>A lease of its own copy of <paramref name="material"/>; fails when the material is empty or the lease would already be over.</summary>
    public static Result<CredentialLease> Create(
        ReadOnlySpan<char> material, string version, DateTimeOffset issuedAt, DateTimeOffset expiresAt)
    {
        if (material.IsEmpty)
            return Result<CredentialLease>.Failure(Error.Create("CREDENTIAL_REFERENCE_INVALID", "The credential material is empty."));
        if (expiresAt <= issuedAt)
            return Result<CredentialLease>.Failure(Error.Create("CREDENTIAL_REFERENCE_REVOKED", "The credential lease would already be expired."));
        return Result<CredentialLease>.Success(new CredentialLease(material.ToArray(), version, issuedAt, expiresAt));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        var value = Interlocked.Exchange(ref _material, null);
        if (value is not null)
            CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(value.AsSpan()));
    }
}
