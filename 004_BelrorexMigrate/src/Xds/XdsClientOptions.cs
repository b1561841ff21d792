namespace Belrorex.Migrate.Xds;

/// <summary>
/// Options for an XDS simulator endpoint set.
///
/// The default values are:
/// base URL <c>http://127.0.0.1:8250/xdstools6</c> and simulator
/// identifier <c>default__mocknet</c>. ITI endpoints are derived
/// from <see cref="BaseUrl"/> and <see cref="SimId"/>
/// using this URL convention:
///   base/sim/{simId}/rep/prb   (ITI-41)
///   base/sim/{simId}/reg/sq    (ITI-18)
///   base/sim/{simId}/rep/ret   (ITI-43)
/// </summary>
public sealed record XdsClientOptions
{
    public string BaseUrl { get; init; } = "http://127.0.0.1:8250/xdstools6";
    public string SimId   { get; init; } = "default__mocknet";

    /// <summary>
    /// TrimEnd removes every trailing slash, so a BaseUrl ending in "/" still yields
    /// ".../xdstools6/sim/..." without a doubled slash.
    /// </summary>
    private string Root => BaseUrl.TrimEnd('/');
    /// <summary>
    /// Computed on each read, so a with-copy that changes BaseUrl or SimId gets matching endpoints.
    /// </summary>
    public string Iti41Endpoint => $"{Root}/sim/{SimId}/rep/prb";
    public string Iti18Endpoint => $"{Root}/sim/{SimId}/reg/sq";
    public string Iti43Endpoint => $"{Root}/sim/{SimId}/rep/ret";
}
