/*
 * Reads the beta switch from configuration, checking the server key first and the renderer key
 * only when the first is absent.
 */
namespace Belrorex.Bridge.Services.Billing;

public sealed record FreePublicBetaOptions(bool Enabled)
{
    public const string ConfigurationKey = "BELROREX_FREE_ONLY_BETA";
    public const string RendererConfigurationKey = "NEXT_PUBLIC_FREE_ONLY_BETA";

    public static FreePublicBetaOptions FromConfiguration(
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var configured = configuration[ConfigurationKey]
                         ?? configuration[RendererConfigurationKey];
        // Only a trimmed, case-insensitive "false" disables the beta; a missing key, "0" or "no"
        // all leave it enabled.
        return new FreePublicBetaOptions(!string.Equals(
            configured?.Trim(), "false", StringComparison.OrdinalIgnoreCase));
    }
}
