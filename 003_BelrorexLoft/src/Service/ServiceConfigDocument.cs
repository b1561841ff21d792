using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Service;

/// <summary>
/// The service-mode configuration file (<c>config.yaml</c> with its <c>loft:</c> envelope) as
/// <see cref="IServiceConfigWriter"/> renders it.
/// </summary>
/// <param name="HealthPort">Port of the service's health endpoint.</param>
/// <param name="LogPath">Folder for the service's log files; null keeps the platform default.</param>
/// <param name="Sources">The message sources the service runs.</param>
public sealed record ServiceConfigDocument(int HealthPort, string? LogPath, IReadOnlyList<SourceDefinition> Sources);
