namespace Belrorex.Loft.Collection;

/// <summary>
/// The outcome of mapping an OTLP <c>Resource.Attributes</c> table onto an
/// <see cref="ObservationSubject"/>.
/// </summary>
public sealed record OtelResourceMapping(
    ObservationSubject Subject,
    IReadOnlyList<string> MappedAttributes,
    IReadOnlyList<string> DroppedAttributes);
/// <summary>
/// Maps OTLP resource attributes onto the producer vocabulary.
/// </summary>
/// <remarks>
/// <para>
/// Everything outside the allowlist is DROPPED and COUNTED — never copied through as a
/// tag, because an unvalidated resource attribute can inflate cardinality exactly like
/// any other producer claim.
/// </para>
/// <para>
/// No host fallback here. Falling back to <see cref="Environment.MachineName"/> would
/// attribute every host-less OTLP observation to the machine that received it.
/// </para>
/// </remarks>
public static class OtelResourceMapper
{
    /// <summary>The older name of the deployment environment attribute.</summary>
    public const string DeploymentEnvironment = "deployment.environment";

    /// <summary>The renamed deployment environment attribute.</summary>
    public const string DeploymentEnvironmentName = "deployment.environment.name";

    public const string ServiceName = "service.name";
    public const string ServiceVersion = "service.version";
    public const string HostName = "host.name";

    /// <summary>The attribute that names the interface an observation came from.</summary>
    public const string InterfaceAttribute = "belrorex.interface";

    /// <summary>The complete allowlist. Anything outside it is dropped and counted.</summary>
    private static readonly IReadOnlySet<string> Allowlist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        DeploymentEnvironment,
        DeploymentEnvironmentName,
        ServiceName,
        ServiceVersion,
        HostName,
        InterfaceAttribute,
    };

    /// <summary>
    /// Maps a resource attribute table.
    /// </summary>
    /// <remarks>
    /// <b>Partial mapping is acceptable and explicit.</b> Attributes outside the allowlist
    /// are reported in <see cref="OtelResourceMapping.DroppedAttributes"/>; the subject
    /// carries <paramref name="origin"/> as given.
    /// </remarks>
    public static OtelResourceMapping Map(
        IReadOnlyDictionary<string, string> resourceAttributes,
        ObservationOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(resourceAttributes);

        // Together with dropped, this accounts for every key. The exception is an allowlisted key
        // with a blank value, which lands in neither list.
        var mapped = new List<string>();
        var dropped = new List<string>();

        // deployment.environment was renamed to deployment.environment.name; both are
        // accepted. The older name is checked first and wins when both carry a value.
        var environment = FirstOf(
            new[] { DeploymentEnvironment, DeploymentEnvironmentName });

        var service = FirstOf(new[] { ServiceName });
        var version = FirstOf(new[] { ServiceVersion });
        var host = FirstOf(new[] { HostName });
        var iface = FirstOf(new[] { InterfaceAttribute });

        // Membership is case-insensitive, so "Service.Name" counts as allowlisted and is not
        // dropped.
        foreach (var key in resourceAttributes.Keys)
        {
            if (!Allowlist.Contains(key))
            {
                dropped.Add(key);
            }
        }

        // Mapped keys appear in lookup order: environment, service, version, host, interface. Each
        // contributes at most one entry.
        return new OtelResourceMapping(
            new ObservationSubject(
                origin,
                InterfaceId: iface,
                Host: host,
                Service: service,
                ServiceVersion: version,
                Environment: environment),
            mapped,
            dropped);

        // Each name is matched case-insensitively against the whole table. If keys differ only by
        // case, the first non-blank one enumerated wins.
        string? FirstOf(string[] names)
        {
            foreach (var name in names)
            {
                foreach (var (candidateKey, candidateValue) in resourceAttributes)
                {
                    if (!string.Equals(candidateKey, name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A blank value does not count as present, so the next name, or null, is used
                    // instead.
                    if (string.IsNullOrWhiteSpace(candidateValue))
                    {
                        continue;
                    }

                    // The key is recorded as the producer spelled it, not in the allowlist's
                    // canonical form.
                    mapped.Add(candidateKey);
                    return candidateValue;
                }
            }

            return null;
        }
    }
}
