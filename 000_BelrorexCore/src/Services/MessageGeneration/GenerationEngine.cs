using Belrorex.Core.Application.Interfaces.Configuration;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Services.MessageGeneration;

/// <summary>
/// Hands a generation request to the plugin of its standard, with the values of the lock session
/// the options name pinned ahead of the run's own pinned values.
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
    private readonly ILockSessionService? _lockSessions;

    public GenerationEngine(IEnumerable<IMessageGenerationPlugin> plugins, ILockSessionService? lockSessions = null)
    {
        _plugins = plugins.ToList();
        _lockSessions = lockSessions;
    }

    public async Task<Result<IReadOnlyList<string>>> GenerateSyntheticDataAsync(
        string standard, string messageType, int count, GenerationOptions options)
    {
        if (count < 1 || count > MaxCount)
        {
            return Result<IReadOnlyList<string>>.Failure(Error.Create(
                "INVALID_COUNT", $"Count must be between 1 and {MaxCount}; got {count}."));
        }

        var name = (standard ?? string.Empty).Trim();
        name = StandardAliases.GetValueOrDefault(name, name);
        var plugin = _plugins.FirstOrDefault(p => string.Equals(p.StandardName, name, StringComparison.OrdinalIgnoreCase));
        if (plugin is null)
        {
            return Result<IReadOnlyList<string>>.Failure(Error.Create(
                "UNSUPPORTED_STANDARD",
                $"Standard '{standard}' cannot be generated. Available: {string.Join(", ", _plugins.Select(p => p.StandardName))}."));
        }

        if (!string.IsNullOrWhiteSpace(options.LockSessionName))
        {
            if (_lockSessions is null)
                return Result<IReadOnlyList<string>>.Failure(Error.Create(
                    "LOCK_SESSION_NOT_FOUND", $"No lock sessions are kept here, so '{options.LockSessionName}' cannot be applied."));

            var session = await _lockSessions.GetSessionAsync(options.LockSessionName);
            if (session.IsFailure) return Result<IReadOnlyList<string>>.Failure(session.Error);

            options = options with
            {
                AdhocLockedValues = session.Value.LockedValues
                    .Select(v => new AdhocLockedValue { FieldPath = v.FieldPath, Value = v.Value })
                    .Concat(options.AdhocLockedValues ?? [])
                    .ToList(),
            };
        }

        return plugin.Generate(messageType, count, options);
    }
}
