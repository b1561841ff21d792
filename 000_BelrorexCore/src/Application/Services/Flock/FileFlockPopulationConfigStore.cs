using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Flock;
using Belrorex.Core.Domain.Flock;
using Belrorex.Flock;

namespace Belrorex.Core.Application.Services.Flock;

/// <summary>
/// <see cref="IFlockPopulationConfigStore"/> over JSON files, one a config (<c>&lt;name&gt;.json</c>),
/// in <c>~/.belrorex/flock/configs</c> or a given folder. A name must be usable as a file name.
/// </summary>
public sealed class FileFlockPopulationConfigStore : IFlockPopulationConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _directory;

    /// <summary>Uses the default folder under the user's home folder.</summary>
    public FileFlockPopulationConfigStore()
        : this(Path.Combine(FlockPaths.DefaultRoot, "configs"))
    {
    }

    /// <summary>Uses <paramref name="directory"/>, created on the first save.</summary>
    public FileFlockPopulationConfigStore(string directory) => _directory = directory;

    public Result Save(FlockPopulationConfig config)
    {
        if (FlockPaths.SafeFileName(config.Name) != config.Name || config.Name.Trim('.').Length == 0)
            return Result.Failure(Error.Validation($"Config name '{config.Name}' may use only letters, digits, '-', '_' and '.'."));

        Directory.CreateDirectory(_directory);
        var path = PathOf(config.Name);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(config, JsonOptions));
        File.Move(path + ".tmp", path, overwrite: true);
        return Result.Success();
    }

    public IReadOnlyList<string> ListNames() =>
        Directory.Exists(_directory)
            ? Directory.EnumerateFiles(_directory, "*.json").Select(Path.GetFileNameWithoutExtension).Select(n => n!).Order(StringComparer.Ordinal).ToList()
            : [];

    public Result<FlockPopulationConfig> Load(string name)
    {
        var path = PathOf(name);
        if (FlockPaths.SafeFileName(name) != name || !File.Exists(path))
            return Result<FlockPopulationConfig>.Failure(Error.Create("NOT_FOUND", $"No population config is named '{name}'."));

        var config = JsonSerializer.Deserialize<FlockPopulationConfig>(File.ReadAllText(path), JsonOptions);
        return config is null
            ? Result<FlockPopulationConfig>.Failure(Error.Create("NOT_FOUND", $"The population config '{name}' is empty."))
            : Result<FlockPopulationConfig>.Success(config);
    }

    private string PathOf(string name) => Path.Combine(_directory, FlockPaths.SafeFileName(name) + ".json");
}
