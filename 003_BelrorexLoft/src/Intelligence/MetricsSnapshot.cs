/*
 * Positional immutable record holding one interface's message volume and error figures at a
 * moment.
 */
namespace Belrorex.Loft.Intelligence;

public record MetricsSnapshot(
    string InterfaceId,
    DateTime Timestamp,
    double MessageVolume,
    double ErrorCount,
    double ErrorRate
);
