namespace Belrorex.Loft.Sources.Mirth;

/// <summary>
/// Connection settings for <see cref="MirthRestClient"/>.
/// </summary>
public sealed class MirthClientOptions
{
    /// <summary>Mirth Connect server root, e.g. <c>https://mirth:8443</c>; the client adds <c>/api</c>.</summary>
    public required string BaseUrl { get; init; }

    public required MirthAuth Auth { get; init; }
}
