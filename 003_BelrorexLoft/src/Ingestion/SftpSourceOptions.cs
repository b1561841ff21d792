/*
 * Immutable settings record for reading remote files over SFTP (SSH.NET), with password or
 * private-key credentials and per-cycle file limits.
 */
using System.Threading.Channels;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// PollInterval is nullable because a TimeSpan cannot be a compile-time constant default.
/// </summary>
public record SftpSourceOptions(
    string Host,
    string RemotePath,
    string Username,
    string InterfaceId,
    int Port = 22,
    string? Password = null,
    string? PrivateKeyPath = null,
    string? PrivateKeyPassphrase = null,
    string? HostKeyFingerprint = null,
    string FileGlob = "*.hl7",
    string ProcessedSubdir = ".processed",
    int MaxFilesPerCycle = 50,
    TimeSpan? PollInterval = null);
