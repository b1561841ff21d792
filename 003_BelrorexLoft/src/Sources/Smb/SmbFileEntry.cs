namespace Belrorex.Loft.Sources.Smb;

/// <summary>
/// One file listed on an SMB share.
/// </summary>
/// <param name="FullPath">UNC path of the file, usable with the file system's read and move calls.</param>
/// <param name="Name">File name without folder.</param>
/// <param name="LastModified">Last write time (UTC).</param>
/// <param name="Size">Size in bytes.</param>
public sealed record SmbFileEntry(string FullPath, string Name, DateTimeOffset LastModified, long Size) : IPolledFileEntry;
