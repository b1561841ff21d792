namespace Belrorex.Core.Telemetry;

/// <summary>
/// Names shared by the platform's telemetry and start-up output.
/// </summary>
public static class PlatformTelemetry
{
    /// <summary>The product names each process reports itself under.</summary>
    public static class ProductNames
    {
        /// <summary>The Bridge web process.</summary>
        public const string Bridge = "Belrorex.Bridge";
    }
}
