/*
 * Three severity levels for Mirth events: Information, Warning and Error.
 */
namespace Belrorex.Loft.Sources.Mirth;

public enum MirthEventSeverity
{
    Information,
    Warning,
    Error
}
