namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// The stable, anonymous id of this installation, that usage rows are keyed by.
/// </summary>
public interface IDeviceIdentityProvider
{
    /// <summary>The device id, created and stored on first use.</summary>
    Task<string> GetDeviceIdAsync();
}
