/*
 * Request records for creating an interface and updating one. The create record gives defaults to
 * fields that are left unset, while every member of the update record is optional.
 */
namespace Belrorex.Bridge.Contracts;

public record CreateInterfaceRequest
{
    public string Name { get; init; } = string.Empty;
    public string DirectoryPath { get; init; } = string.Empty;
    public string? ProfileName { get; init; }
    /// <summary>
    /// Defaults to the *.hl7 pattern when the request leaves it unset.
    /// </summary>
    public string FilePattern { get; init; } = "*.hl7";
    public string? SourceKind { get; init; }
    public string? SourceSystem { get; init; }
    public string? SourceType { get; init; }
    public string? SourceSubtype { get; init; }
    public string? ChannelName { get; init; }
    public string? ChannelType { get; init; }
    public string? Transport { get; init; }
    public string? Standard { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null when not supplied.
    /// </summary>
    public List<string> MessageFamilies { get; init; } = [];
    public string? Destination { get; init; }
    public string? DestinationType { get; init; }
    public string? LatestMessageType { get; init; }
}

public record UpdateInterfaceRequest
{
    /// <summary>
    /// These members have no defaults, so any member that is omitted stays null.
    /// </summary>
    public string? Name { get; init; }
    public string? ProfileName { get; init; }
    public string? FilePattern { get; init; }
    /// <summary>
    /// The nullable bool tells an omitted value apart from an explicit false.
    /// </summary>
    public bool? Enabled { get; init; }
}
