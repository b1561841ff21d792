using Microsoft.Extensions.Logging;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.NetworkIntelligence;

namespace Belrorex.Loft.Collection;

/// <summary>
/// Resolves an observation's subject against the deployment's configured declarations.
/// </summary>
/// <remarks>
/// <para>
/// <b>The observation first, then declarations.</b> Values the observation carries win;
/// after them come the matching source's collection identity, the configuration's
/// default collection identity, and finally built-in defaults.
/// </para>
/// <para>
/// <b>Per scalar.</b> Environment defaults to <c>prod</c>, service to <c>loft</c>, host
/// to the local machine name; version and partner stay absent when nothing sets them.
/// </para>
/// <para>
/// Every scalar comes back as a <see cref="CanonicalTagValidator"/>-normalised tag value.
/// </para>
/// </remarks>
public sealed class ConfiguredCanonicalIdentityResolver : ICanonicalIdentityResolver
{
    /// <summary>The default environment.</summary>
    public const string DefaultEnvironment = "prod";

    /// <summary>The default service when neither an observation nor configuration says otherwise.</summary>
    public const string DefaultService = "loft";

    private readonly ISourceConfigurationLoader _loader;
    private readonly IInterfaceGroupResolver _groups;
    private readonly ILogger<ConfiguredCanonicalIdentityResolver> _logger;
    private readonly Func<string> _localHostName;

    public ConfiguredCanonicalIdentityResolver(
        ISourceConfigurationLoader loader,
        IInterfaceGroupResolver groups,
        ILogger<ConfiguredCanonicalIdentityResolver> logger,
        Func<string>? localHostName = null)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _groups = groups ?? throw new ArgumentNullException(nameof(groups));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _localHostName = localHostName ?? (() => Environment.MachineName);
    }

    public CanonicalIdentity Resolve(ObservationSubject subject)
    {
        ArgumentNullException.ThrowIfNull(subject);

        // Configuration is loaded on every call, so a changed file takes effect on the next
        // observation.
        var configuration = LoadConfiguration();
        // Matching uses the raw interface id, trimmed and compared case-insensitively, not the
        // normalised tag value computed below.
        var source = FindSource(configuration, subject.InterfaceId);
        var sourceCollection = source?.Collection;
        var defaultCollection = configuration?.Collection;

        var interfaceId = Clean(subject.InterfaceId);

        var environment = FirstSet(
            subject.Environment,
            sourceCollection?.Environment,
            defaultCollection?.Environment,
            DefaultEnvironment);

        // The declared source type ranks below both configured services, so an explicit service
        // always beats the type-derived one.
        var service = FirstSet(
            subject.Service,
            sourceCollection?.Service,
            defaultCollection?.Service,
            NormalizeType(source?.Type),
            DefaultService);

        var host = FirstSet(
            subject.Host,
            sourceCollection?.Host,
            defaultCollection?.Host,
            _localHostName());

        // There is no built-in version, so the result stays null when nothing declares one.
        var serviceVersion = FirstSetOrNull(
            subject.ServiceVersion,
            sourceCollection?.Version,
            defaultCollection?.Version);

        // The observation cannot supply a partner. Only configuration can.
        var partner = FirstSetOrNull(
            sourceCollection?.Partner,
            defaultCollection?.Partner);

        // No interface means no group lookup at all. Such observations share the "default" group.
        var group = interfaceId is null ? "default" : SafeGroupFor(interfaceId);

        return new CanonicalIdentity(
            environment,
            service,
            serviceVersion,
            host,
            interfaceId,
            partner,
            group,
            subject.Origin);
    }

    /// <summary>
    /// An unreadable or invalid configuration must not fail collection — that would lose
    /// observations over a tagging question. It resolves from the observation's own
    /// fields and the defaults instead, and says so.
    /// </summary>
    private LoftSourceConfiguration? LoadConfiguration()
    {
        try
        {
            return _loader.Load();
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Source configuration unavailable; resolving canonical identity from defaults");
            return null;
        }
    }

    private static SourceDefinition? FindSource(LoftSourceConfiguration? configuration, string? interfaceId)
    {
        if (configuration is null || string.IsNullOrWhiteSpace(interfaceId))
        {
            return null;
        }

        // The effective identity is InterfaceId when declared and otherwise the name.
        return configuration.Sources.FirstOrDefault(s =>
            string.Equals(EffectiveInterfaceId(s), interfaceId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private string SafeGroupFor(string interfaceId)
    {
        try
        {
            // The resolver's answer is normalised like every other scalar, so a group name is
            // never written raw.
            return CanonicalTagValidator.Normalize(_groups.GroupFor(interfaceId));
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Group resolution failed; treating the interface as ungrouped");
            return "default";
        }
    }

    private static string EffectiveInterfaceId(SourceDefinition source) =>
        string.IsNullOrWhiteSpace(source.InterfaceId) ? source.Name : source.InterfaceId!;

    /// <summary>
    /// The declared type uses hyphens (<c>kea-dhcp4</c>) where the service tag uses
    /// underscores (<c>kea_dhcp4</c>), so hyphens are replaced rather than the type
    /// being written straight in.
    /// </summary>
    private static string? NormalizeType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            return null;
        }

        return type.Replace('-', '_');
    }

    /// <summary>
    /// The DefaultService fallback is reached only when every candidate, the last one included,
    /// normalises to empty.
    /// </summary>
    private static string FirstSet(params string?[] candidates) =>
        FirstSetOrNull(candidates) ?? DefaultService;

    private static string? FirstSetOrNull(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var cleaned = Clean(candidate);
            if (cleaned is not null)
            {
                return cleaned;
            }
        }

        return null;
    }

    private static string? Clean(string? value)
    {
        // A value that normalises to empty counts as unset, so the next candidate is tried instead
        // of an empty tag being returned.
        var normalized = CanonicalTagValidator.Normalize(value);
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }
}
