using Belrorex.Core.Application.Interfaces.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>Builds an <see cref="OpenAiCompatibleProviderClient"/> for the active provider of the configuration.</summary>
public sealed class AIProviderResolver : IAIProviderResolver
{
    private readonly IAIConfigurationService _configuration;
    private readonly HttpClient _httpClient;

    public AIProviderResolver(IAIConfigurationService configuration, HttpClient? httpClient = null)
    {
        _configuration = configuration;
        _httpClient = httpClient ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <inheritdoc />
    public async Task<Result<IAIProviderClient>> CreateProviderAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await _configuration.LoadConfigurationAsync(cancellationToken).ConfigureAwait(false);
        if (loaded.IsFailure)
            return Result<IAIProviderClient>.Failure(loaded.Error);

        var config = loaded.Value;
        var settings = config.ActiveSettings;
        if (settings is null || string.IsNullOrWhiteSpace(settings.Endpoint))
            return Result<IAIProviderClient>.Failure(Error.Create(
                "AI_NOT_CONFIGURED",
                string.IsNullOrEmpty(config.ActiveProvider)
                    ? "No AI provider is configured (AI:Providers)."
                    : $"AI provider '{config.ActiveProvider}' has no endpoint (AI:Providers:{config.ActiveProvider}:Endpoint)."));

        if (!Uri.TryCreate(settings.Endpoint, UriKind.Absolute, out var endpoint) ||
            (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
            return Result<IAIProviderClient>.Failure(Error.Validation(
                $"AI provider '{config.ActiveProvider}' endpoint '{settings.Endpoint}' is not an http(s) address."));

        return Result<IAIProviderClient>.Success(new OpenAiCompatibleProviderClient(config.ActiveProvider, settings, _httpClient));
    }
}
