namespace Belrorex.Loft.Service;

/// <summary>
/// What the running service's health endpoint reported.
/// </summary>
/// <param name="Status">The reported status, e.g. <c>healthy</c>.</param>
/// <param name="Version">The running service's version.</param>
/// <param name="UptimeSeconds">Seconds since the service started.</param>
/// <param name="ListenerCount">How many listeners the service reported.</param>
public sealed record HealthSnapshot(string Status, string Version, int UptimeSeconds, int ListenerCount);
