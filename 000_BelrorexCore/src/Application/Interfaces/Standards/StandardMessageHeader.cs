namespace Belrorex.Core.Application.Interfaces.Standards;

/// <summary>
/// The routing header of a message: its type (e.g. <c>ADT^A01</c>) and its sending application.
/// Either is null when the message does not carry it.
/// </summary>
public sealed record StandardMessageHeader(string? MessageType, string? SendingApp);
