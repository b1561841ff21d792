/*
 * Immutable record describing one received message for API callers. Its required members must be
 * set in the object initializer, while ControlNumber and GlomType may be left null.
 */
using System;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Response model for incoming messages.
/// </summary>
public record IncomingMessageResponse
{
    public required Guid GlomId { get; init; }
    public string? ControlNumber { get; init; }
    public required string SourceType { get; init; }
    public required string InterfaceId { get; init; }
    /// <summary>
    /// ReceivedAt is a string rather than a DateTime, so whoever builds the record decides its
    /// format.
    /// </summary>
    public required string ReceivedAt { get; init; }
    public required bool Processed { get; init; }
    public string? GlomType { get; init; }
    public required int ErrorCount { get; init; }
}
