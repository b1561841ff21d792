namespace Belrorex.Loft.Sources;

/// <summary>
/// What <see cref="PolledFolderSource"/> reads of one listed file.
/// </summary>
public interface IPolledFileEntry
{
    /// <summary>Path of the file, usable with the file system's read and move calls.</summary>
    string FullPath { get; }

    /// <summary>File name without folder.</summary>
    string Name { get; }

    /// <summary>Last write time (UTC).</summary>
    DateTimeOffset LastModified { get; }
}
