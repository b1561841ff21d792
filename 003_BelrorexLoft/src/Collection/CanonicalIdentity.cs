using System.Collections.Generic;

namespace Belrorex.Loft.Collection;

/// <summary>
/// The canonical two-level identity of an observation (§6.2). The correlation key is built from
/// <c>environment + service + version + host + interface</c>; <c>partner</c> lives alongside it as
/// evidence (§3.6) and is not part of the key.
/// </summary>
public sealed record CanonicalIdentity(
    string Environment,
    string Service,
    string? ServiceVersion,
    string Host,
    string? InterfaceId,
    string? Partner,
    string Group,
    ObservationOrigin Origin)
{
    /// <summary>Reported in the identity where the interface or partner is absent.</summary>
    public const string NoInterface = "none";
    /// <summary>Reported in the identity where the service version is absent.</summary>
    public const string UnknownVersion = "unknown";

    /// <summary>The grouped series key (§6.3): environment + service + version + host + interface.</summary>
    public string CorrelationKey =>
        string.Join('|', Environment, Service, ServiceVersion ?? UnknownVersion, Host, InterfaceId ?? NoInterface);

    /// <summary>
    /// The well-known correlation tags the writer snaps an observation onto (§6.2). <c>interface</c>
    /// is always present (<c>none</c> when absent) so an interface lane can never drift in shape from
    /// the host or endpoint lane.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToTags() => new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["env"] = Environment,
        ["service"] = Service,
        ["service_version"] = ServiceVersion ?? UnknownVersion,
        ["host"] = Host,
        ["interface"] = InterfaceId ?? NoInterface,
        ["partner"] = Partner ?? NoInterface,
        ["group"] = Group,
        ["signal"] = OriginTag(Origin),
    };

    /// <summary>The <c>signal</c> value an observation carries in its lane (§8.4).</summary>
    public static string OriginTag(ObservationOrigin origin) => origin switch
    {
        ObservationOrigin.InterfaceEvent => "interface_event",
        ObservationOrigin.HostMetric => "host_metric",
        ObservationOrigin.EndpointCheck => "endpoint_check",
        ObservationOrigin.LogRecord => "log_record",
        ObservationOrigin.Span => "span",
        ObservationOrigin.ChangeMarker => "change_marker",
        _ => UnknownVersion,
    };

    /// <summary>A copy of this identity on another lane — host/interface fan-out re-uses the key fields.</summary>
    public CanonicalIdentity AsOrigin(ObservationOrigin origin) => this with { Origin = origin };
}
