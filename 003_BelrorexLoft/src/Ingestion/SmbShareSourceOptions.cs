namespace Belrorex.Loft.Ingestion;

/// <summary>
///     Connection options for an <see cref="SmbShareSource" />.
/// </summary>
/// <param name="SharePath">UNC or share-relative path (e.g. <c>//server/share/path</c> or just <c>path</c> under the connection share).</param>
/// <param name="Username">SMB username.</param>
/// <param name="Password">SMB password.</param>
/// <param name="InterfaceId">Loft interface id all messages from this source are stamped with.</param>
/// <param name="Domain">Optional AD domain.</param>
/// <param name="FileGlob">File glob, default <c>*.hl7</c>.</param>
/// <param name="ProcessedSubdir">
///     Subdirectory inside the share to move ingested files into, relative to
///     <paramref name="SharePath" />.
///     Default <c>.processed</c>.
/// </param>
/// <param name="MaxFilesPerCycle">Cap on how many files a single poll cycle handles.</param>
/// <param name="PollInterval">Optional per-source poll interval override.</param>
public record SmbShareSourceOptions(
    string SharePath,
    string Username,
    string Password,
    string InterfaceId,
    string? Domain = null,
    string FileGlob = "*.hl7",
    string ProcessedSubdir = ".processed",
    int MaxFilesPerCycle = 50,
    TimeSpan? PollInterval = null);
