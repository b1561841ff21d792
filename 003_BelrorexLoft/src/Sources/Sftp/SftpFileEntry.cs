namespace Belrorex.Loft.Sources.Sftp;

/// <summary>
/// One file listed on an SFTP server.
/// </summary>
/// <param name="FullPath">Remote path of the file, usable with the file system's read and move calls.</param>
/// <param name="Name">File name without folder.</param>
/// <param name="LastModified">Last write time (UTC).</param>
/// <param name="Size">Size in bytes.</param>
public sealed record SftpFileEntry(string FullPath, string Name, DateTimeOffset LastModified, long Size) : IPolledFileEntry;
