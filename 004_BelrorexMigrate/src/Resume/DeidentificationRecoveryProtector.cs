/*
 * Saves a de-identification context as a JSON snapshot encrypted with AES-256-GCM and restores it
 * later. Each key is 32 random bytes in its own file in a per-user directory, and the file is
 * named by the key id. Protect creates a new key unless a key id is passed in. Unprotect reads the
 * key named in the envelope, and DeleteKey removes a key file. The key id and the caller's binding
 * string are the GCM associated data, so an envelope decrypts only with the same binding. Key and
 * plaintext buffers are zeroed after each operation, and RequireStorageOutsideExport checks where
 * keys live after resolving symbolic links.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belrorex.Core.Domain.DeIdentification;

namespace Belrorex.Migrate.Resume;

/// <summary>
/// Protects live de-identification context under a user-local AES-256-GCM key.
/// </summary>
public sealed class DeidentificationRecoveryProtector
{
    /// <summary>
    /// Absolute key directory; KeyPath builds every key file path under it.
    /// </summary>
    private readonly string _keyDirectory;

    public DeidentificationRecoveryProtector(string? keyDirectory = null)
    {
        // With no directory given, keys go under
        // LocalApplicationData/Belrorex/Migrate/recovery-keys, and the constructor throws if the
        // platform reports no such folder.
        if (keyDirectory is null)
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local))
                throw new InvalidDataException("User application-data storage is unavailable; configure a private recovery-key directory.");
            keyDirectory = Path.Combine(local, "Belrorex", "Migrate", "recovery-keys");
        }
        _keyDirectory = Path.GetFullPath(keyDirectory);
    }

    public ProtectedDeidentificationState Protect(
        DeIdentificationContext context,
        string binding,
        string? existingKeyId = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(binding);
        // A new id is a GUID in "N" form (32 lowercase hex digits), the only form KeyPath accepts.
        string keyId = existingKeyId ?? Guid.NewGuid().ToString("N");
        // Passing existingKeyId reuses that key file, and ReadKey throws if it is absent;
        // otherwise a new key file is written before anything is encrypted.
        byte[] key = existingKeyId is null ? CreateKey(keyId) : ReadKey(keyId);
        byte[]? plaintext = null;
        try
        {
            // Collections are copied into new ordinal dictionaries and arrays so the snapshot
            // serializes as plain JSON, with DateShift kept as ticks.
            var snapshot = new ContextSnapshot(
                context.Salt,
                context.DateShift.Ticks,
                new(context.FingerprintMap, StringComparer.Ordinal),
                [.. context.ProcessedFingerprints],
                context.SequenceCounter,
                new(context.AuditTrail, StringComparer.Ordinal),
                [.. context.EmittedValues],
                context.ContainsFreeText,
                context.CreatedAt);
            plaintext = JsonSerializer.SerializeToUtf8Bytes(snapshot);
            // A new random 12-byte nonce is drawn on every call, also when an existing key is
            // reused, and Unprotect requires exactly this length.
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] ciphertext = new byte[plaintext.Length];
            byte[] tag = new byte[16];
            using var gcm = new AesGcm(key, 16);
            // The associated data ties the envelope to keyId and binding, so changing either one
            // makes Decrypt fail authentication.
            gcm.Encrypt(nonce, plaintext, ciphertext, tag, AssociatedData(binding, keyId));
            return new ProtectedDeidentificationState(
                1,
                keyId,
                Convert.ToBase64String(nonce),
                Convert.ToBase64String(ciphertext),
                Convert.ToBase64String(tag));
        }
        finally
        {
            // Runs on both success and failure; the key and the serialized plaintext are the
            // secret buffers.
            CryptographicOperations.ZeroMemory(key);
            if (plaintext is not null)
                CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Throws when the key directory equals the output directory or lies beneath it, comparing the
    /// resolved paths. For example, export /data/out with keys at /data/out/keys matches the prefix
    /// "/data/out/", while keys at /data/outer do not, because a separator is appended first.
    /// </summary>
    public void RequireStorageOutsideExport(string outputDirectory)
    {
        string export = CanonicalDirectory(outputDirectory);
        string keys = CanonicalDirectory(_keyDirectory);
        // Comparison ignores case on Windows and macOS and is ordinal elsewhere.
        StringComparison comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (string.Equals(keys, export, comparison) ||
            keys.StartsWith(Path.EndsInDirectorySeparator(export)
                ? export : export + Path.DirectorySeparatorChar, comparison))
            throw new InvalidDataException("Recovery keys must be stored outside the export directory.");
    }

    /// <summary>
    /// Rebuilds an absolute path one segment at a time and swaps any linked segment for its own
    /// canonical target. remainingLinks caps nested resolutions at 64. Segments that do not exist
    /// have no LinkTarget and are appended unchanged.
    /// </summary>
    private static string CanonicalDirectory(string path, int remainingLinks = 64)
    {
        if (remainingLinks <= 0)
            throw new InvalidDataException("Recovery path contains too many symbolic links.");
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full)!;
        string current = root;
        foreach (string segment in full[root.Length..].Split(
            Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = new DirectoryInfo(Path.Combine(current, segment));
            // Later segments are appended to the resolved target of the link, not to the link's
            // own path.
            if (candidate.LinkTarget is not null)
                current = CanonicalDirectory(
                    (candidate.ResolveLinkTarget(returnFinalTarget: true)
                        ?? throw new InvalidDataException("Cannot resolve recovery storage location.")).FullName,
                    remainingLinks - 1);
            else
                current = candidate.FullName;
        }
        // The trailing separator is trimmed so the equality test in RequireStorageOutsideExport
        // can match.
        return Path.TrimEndingDirectorySeparator(current);
    }

    public DeIdentificationContext Unprotect(
        ProtectedDeidentificationState state,
        string binding)
    {
        // Rejects, in order, a wrong version, missing envelope fields, a bad key file, wrong nonce
        // or tag lengths, failed authentication and an incomplete snapshot.
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(binding);
        if (state.Version != 1)
            throw new InvalidDataException("Unsupported de-identification recovery version.");
        if (state.Nonce is null || state.Ciphertext is null || state.Tag is null)
            throw new InvalidDataException("Missing de-identification recovery envelope fields.");
        byte[] key = ReadKey(state.KeyId);
        byte[]? plaintext = null;
        try
        {
            // Invalid base64 raises FormatException, which the catch below converts.
            byte[] nonce = Convert.FromBase64String(state.Nonce);
            byte[] ciphertext = Convert.FromBase64String(state.Ciphertext);
            byte[] tag = Convert.FromBase64String(state.Tag);
            if (nonce.Length != 12 || tag.Length != 16)
                throw new InvalidDataException("Invalid de-identification recovery envelope.");
            plaintext = new byte[ciphertext.Length];
            using var gcm = new AesGcm(key, 16);
            // Throws a CryptographicException on a tag, key, key id or binding mismatch, so
            // unauthenticated plaintext never reaches the deserializer.
            gcm.Decrypt(nonce, ciphertext, tag, plaintext, AssociatedData(binding, state.KeyId));
            var snapshot = JsonSerializer.Deserialize<ContextSnapshot>(plaintext)
                ?? throw new InvalidDataException("Missing de-identification recovery state.");
            // Properties missing from the JSON deserialize as null, so each collection is checked,
            // and a sequence counter below 1 is rejected.
            if (snapshot.Salt is null || snapshot.FingerprintMap is null ||
                snapshot.ProcessedFingerprints is null || snapshot.AuditTrail is null ||
                snapshot.EmittedValues is null || snapshot.SequenceCounter < 1)
                throw new InvalidDataException("Malformed de-identification recovery state.");
            var context = new DeIdentificationContext
            {
                Salt = snapshot.Salt,
                DateShift = TimeSpan.FromTicks(snapshot.DateShiftTicks),
                FingerprintMap = new(snapshot.FingerprintMap, StringComparer.Ordinal),
                ProcessedFingerprints = new(snapshot.ProcessedFingerprints, StringComparer.Ordinal),
                SequenceCounter = snapshot.SequenceCounter,
                AuditTrail = new(snapshot.AuditTrail, StringComparer.Ordinal),
                EmittedValues = new(snapshot.EmittedValues, StringComparer.Ordinal),
                CreatedAt = snapshot.CreatedAt
            };
            // The free-text flag is restored through MarkFreeTextProcessed, not through the
            // initializer.
            if (snapshot.ContainsFreeText)
                context.MarkFreeTextProcessed();
            return context;
        }
        catch (Exception exception) when (
            exception is CryptographicException or FormatException or JsonException)
        {
            throw new InvalidDataException("De-identification recovery authentication or decoding failed.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (plaintext is not null)
                CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// The directory and the file are both checked for links before deletion, and KeyPath rejects
    /// malformed ids. File.Delete does nothing when the file is already gone.
    /// </summary>
    public void DeleteKey(string keyId)
    {
        RefuseLink(_keyDirectory);
        string keyPath = KeyPath(keyId);
        RefuseLink(keyPath);
        File.Delete(keyPath);
    }

    /// <summary>
    /// Makes sure the directory exists, owner-only on non-Windows systems, then writes 32 random
    /// bytes to a new file. FileMode.CreateNew throws if that key id already has a file. The caller
    /// must zero the key it gets back.
    /// </summary>
    private byte[] CreateKey(string keyId)
    {
        var directory = new DirectoryInfo(_keyDirectory);
        RefuseLink(directory.FullName);
        if (OperatingSystem.IsWindows())
            directory.Create();
        else
        {
            Directory.CreateDirectory(directory.FullName,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Mode bits passed to CreateDirectory apply only when the directory is created, so an
            // existing directory is checked here.
            RequirePrivatePermissions(directory.FullName);
        }
        byte[] key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None
            };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var stream = new FileStream(KeyPath(keyId), options);
            stream.Write(key);
            // The key is flushed to disk before any envelope can depend on it.
            stream.Flush(flushToDisk: true);
            return key;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }

    private byte[] ReadKey(string keyId)
    {
        RefuseLink(_keyDirectory);
        string keyPath = KeyPath(keyId);
        RefuseLink(keyPath);
        if (!File.Exists(keyPath))
            throw new InvalidDataException(
                "De-identification recovery key is unavailable on this machine; preserve the run and restore its key.");
        if (!OperatingSystem.IsWindows())
        {
            RequirePrivatePermissions(_keyDirectory);
            RequirePrivatePermissions(keyPath);
        }
        using var stream = new FileStream(
            keyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Any key file that is not exactly 32 bytes long is refused before it is read.
        if (stream.Length != 32)
            throw new InvalidDataException("Invalid de-identification recovery key length.");
        byte[] key = new byte[32];
        try
        {
            stream.ReadExactly(key);
            return key;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }

    private string KeyPath(string keyId)
    {
        // The round trip rejects every form except the exact lowercase "N" form. For example, an
        // uppercase id parses but formats back in lowercase, so the strings differ and it is
        // refused. No accepted id can contain a path separator.
        if (!Guid.TryParseExact(keyId, "N", out var parsed) || parsed.ToString("N") != keyId)
            throw new InvalidDataException("Invalid de-identification recovery key reference.");
        return Path.Combine(_keyDirectory, keyId + ".key");
    }

    /// <summary>
    /// A fixed prefix, the key id and the binding are joined with NUL characters.
    /// </summary>
    private static byte[] AssociatedData(string binding, string keyId) =>
        Encoding.UTF8.GetBytes("belrorex-migrate-deidentification/v1\0" + keyId + "\0" + binding);

    /// <summary>
    /// FileInfo is also used for directories here. LinkTarget catches symbolic links, and the
    /// ReparsePoint attribute catches other redirects such as Windows junctions.
    /// </summary>
    private static void RefuseLink(string path)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget is not null ||
            (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            throw new InvalidDataException("Recovery key storage must not be redirected by a symbolic link or reparse point.");
    }

    /// <summary>
    /// Any group or other permission bit fails the check; on Windows it does nothing.
    /// </summary>
    private static void RequirePrivatePermissions(string path)
    {
        if (OperatingSystem.IsWindows())
            return;
        UnixFileMode mode = File.GetUnixFileMode(path);
        if ((mode & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
                     UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
            throw new InvalidDataException("Recovery key storage must be accessible only to its owner.");
    }

    /// <summary>
    /// Plain serializable form of the context that Protect writes and Unprotect reads back.
    /// </summary>
    private sealed record ContextSnapshot(
        string Salt,
        long DateShiftTicks,
        Dictionary<string, string> FingerprintMap,
        string[] ProcessedFingerprints,
        int SequenceCounter,
        Dictionary<string, DeIdentificationAction> AuditTrail,
        string[] EmittedValues,
        bool ContainsFreeText,
        DateTime CreatedAt);
}
