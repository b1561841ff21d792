using Belrorex.Core.Application.Interfaces.Delivery;

namespace Belrorex.Loft.Sources.Sftp;

/// <summary>
/// The host-key decision every SSH connection of Loft makes before a credential is sent. The
/// presented key is trusted when it matches the pinned fingerprint, if one is given, else the one
/// the store holds for the host; a key neither knows is trusted only when the policy says so, and
/// is then stored. Fingerprints are SSH.NET's SHA-256 form (base64 without padding) and compare
/// without a <c>SHA256:</c> prefix or padding.
/// </summary>
internal static class SftpHostKeyTrust
{
    public static bool Trusts(
        IHostKeyStore store, IHostKeyTrustPolicy policy, string host, int port, string presented, string? pinned = null)
    {
        if (Normalize(pinned) is { } pinnedKey)
            return pinnedKey == Normalize(presented);

        if (store.GetFingerprint(host, port) is { Length: > 0 } known)
            return Normalize(known) == Normalize(presented);

        if (!policy.TrustUnknownHost(host, port, presented))
            return false;

        store.SaveFingerprint(host, port, presented);
        return true;
    }

    private static string? Normalize(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
            return null;

        var value = fingerprint.Trim();
        if (value.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
            value = value["SHA256:".Length..];
        return value.TrimEnd('=');
    }
}
