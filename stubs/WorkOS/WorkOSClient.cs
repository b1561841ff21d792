// STAND-IN: a plain replacement for the WorkOS client library (the hosted sign-in service's SDK),
// which cannot be had here. It holds the same names the Bridge calls and speaks the service's
// HTTP shape to whatever ApiBaseUrl names (a local stand-in server in tests).
namespace WorkOS;

/// <summary>Options of a <see cref="WorkOSClient"/>.</summary>
public sealed class WorkOSOptions
{
    /// <summary>The secret API key sent as the bearer token.</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>The service's base address.</summary>
    public string ApiBaseUrl { get; set; } = "https://api.workos.com";

    /// <summary>The HTTP client to use; a new one when null.</summary>
    public HttpClient? HttpClient { get; set; }
}

/// <summary>Holds the API key and HTTP client the WorkOS services send their requests with.</summary>
public sealed class WorkOSClient
{
    public WorkOSClient(WorkOSOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        Options = options;
        HttpClient = options.HttpClient ?? new HttpClient();
    }

    /// <summary>The options the client was made with.</summary>
    public WorkOSOptions Options { get; }

    /// <summary>The HTTP client requests go through.</summary>
    public HttpClient HttpClient { get; }
}
