namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Options for creating folder triads.
/// </summary>
/// <param name="InterfaceId">Interface ID.</param>
/// <param name="Inbound">Inbound folder path.</param>
/// <param name="Processing">Processing folder path (optional).</param>
/// <param name="Error">Error folder path (optional).</param>
/// <param name="Archive">Archive folder path (optional).</param>
/// <param name="FileFilter">File filter pattern.</param>
public record FolderTriadOptions(
    string InterfaceId,
    string Inbound,
    string? Processing = null,
    string? Error = null,
    string? Archive = null,
    string FileFilter = "*.*");
