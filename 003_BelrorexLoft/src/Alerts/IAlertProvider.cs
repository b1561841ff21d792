/*
 * Contract for one alert delivery provider, named by its type and flagged for off-device sending.
 */
namespace Belrorex.Loft.Alerts;

public interface IAlertProvider
{
    string ProviderType { get; }
    bool SendsOffDevice { get; }
    Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default);
}
