namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// Connection settings for <see cref="RhapsodyRestClient"/>.
/// </summary>
public sealed class RhapsodyClientOptions
{
    /// <summary>Server root of the Rhapsody REST API, e.g. <c>https://rhapsody:8444</c>.</summary>
    public required string BaseUrl { get; init; }

    public required RhapsodyAuth Auth { get; init; }

    /// <summary>Timeout applied to the client's HTTP requests.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>When set, reported as the server version without asking the server.</summary>
    public RhapsodyVersion? VersionOverride { get; init; }

    /// <summary><see cref="BaseUrl"/> without trailing slashes.</summary>
    public string NormalizedBaseUrl => BaseUrl.Trim().TrimEnd('/');
}
