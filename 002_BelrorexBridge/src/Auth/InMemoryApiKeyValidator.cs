/*
 * Resolves API keys by lookup in the given dictionary, using that dictionary's comparer; a null
 * dictionary becomes an empty one, so every key is rejected.
 */
namespace Belrorex.Bridge.Auth;

/// <summary>
/// Dev/test implementation: validates against a fixed in-memory dictionary.
/// </summary>
public class InMemoryApiKeyValidator : IApiKeyValidator
{
    private readonly Dictionary<string, ApiKeyInfo> _keys;

    public InMemoryApiKeyValidator(Dictionary<string, ApiKeyInfo>? keys = null)
    {
        _keys = keys ?? new Dictionary<string, ApiKeyInfo>();
    }

    public Task<ApiKeyInfo?> ValidateAsync(string apiKey)
    {
        // On a miss, info stays null, which the handler reports as an invalid key.
        _keys.TryGetValue(apiKey, out var info);
        return Task.FromResult(info);
    }
}
