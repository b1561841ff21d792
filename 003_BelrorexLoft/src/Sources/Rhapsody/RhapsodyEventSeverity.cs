/*
 * Three severity levels for Rhapsody events: Information, Warning and Error.
 */
namespace Belrorex.Loft.Sources.Rhapsody;

public enum RhapsodyEventSeverity
{
    Information,
    Warning,
    Error
}
