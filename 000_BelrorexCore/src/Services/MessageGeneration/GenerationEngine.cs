using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Services.MessageGeneration;

/// <summary>
/// Hands a generation request to the plugin of its standard.
/// </summary>
public sealed class GenerationEngine : IMessageGenerationService
{
    /// <summary>The most messages one call generates.</summary>
    public const int MaxCount = 1000;

    private static readonly Dictionary<string, string> StandardAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["hl7v2"] = "hl7", ["hl7-v2"] = "hl7", ["v2"] = "hl7",
    };

    private readonly IReadOnlyList<IMessageGenerationPlugin> _plugins;

    public GenerationEngine(IEnumerable<IMessageGenerationPlugin> plugins) => _plugins = plugins.ToList();

    public Task<Result<IReadOnlyList<string>>> GenerateSyntheticDataAsync(
        string standard, string messageType, int count, GenerationOptions options)
    {
        if (count < 1 || count > MaxCount)
        {
            return Task.FromResult(Result<IReadOnlyList<string>>.Failure(Error.Create(
                "INVALID_COUNT", $"Count must be between 1 and {MaxCount}; got {count}.")));
        }

        var name = (standard ?? string.Empty).Trim();
        name = StandardAliases.GetValueOrDefault(name, name);
        var plugin = _plugins.FirstOrDefault(p => string.Equals(p.StandardName, name, StringComparison.OrdinalIgnoreCase));
        if (plugin is null)
        {
            return Task.FromResult(Result<IReadOnlyList<string>>.Failure(Error.Create(
                "UNSUPPORTED_STANDARD",
                $"Standard '{standard}' cannot be generated. Available: {string.Join(", ", _plugins.Select(p => p.StandardName))}.")));
        }

        return Task.FromResult(plugin.Generate(messageType, count, options));
    }
}
