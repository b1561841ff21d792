namespace Belrorex.Loft.Healing;

/// <summary>
/// Structure to hold buffered message information
/// </summary>
public record BufferedMessage(string MessageId, string Content, DateTime ReceivedAt);
