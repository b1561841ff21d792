namespace Belrorex.Bridge.Configuration;

/// <summary>
/// Settles where Kestrel binds before the host is built. Explicit URLs (ASPNETCORE_URLS, or
/// <c>--urls</c> on the command line, which wins over the environment and is copied into ASPNETCORE_URLS
/// so the address reported and published is the one bound) are left alone; otherwise
/// ASPNETCORE_URLS is set from <see cref="BridgeListenUrl.Build"/>: MODE=bridge-host (the default)
/// binds all interfaces, MODE=bridge-loopback binds 127.0.0.1, BELROREX_BRIDGE_PORT picks a loopback
/// sidecar port and PORT a port on all interfaces.
/// </summary>
public static class BelrorexProcessMode
{
    /// <summary>The environment variable naming the process mode.</summary>
    public const string ModeVariable = "MODE";

    /// <summary>Mode binding all interfaces (the default).</summary>
    public const string BridgeHost = "bridge-host";

    /// <summary>Mode binding the loopback interface only.</summary>
    public const string BridgeLoopback = "bridge-loopback";

    /// <summary>Sets ASPNETCORE_URLS from <c>--urls</c> in <paramref name="args"/>, or from the mode when no URL was given.</summary>
    public static void EnforceDeliveryHostContract(string[] args)
    {
        if (new ConfigurationBuilder().AddCommandLine(args).Build()["urls"] is { Length: > 0 } urls)
            Environment.SetEnvironmentVariable("ASPNETCORE_URLS", urls);
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
            return;

        var loopback = string.Equals(
            Environment.GetEnvironmentVariable(ModeVariable), BridgeLoopback, StringComparison.OrdinalIgnoreCase);
        var url = BridgeListenUrl.Build(
            Environment.GetEnvironmentVariable("PORT") ?? string.Empty,
            listenAllOptIn: !loopback,
            sidecarPortEnvironmentVariable: Environment.GetEnvironmentVariable(BridgeListenUrl.SidecarPortEnvironmentVariable));
        Environment.SetEnvironmentVariable("ASPNETCORE_URLS", url);
    }
}
