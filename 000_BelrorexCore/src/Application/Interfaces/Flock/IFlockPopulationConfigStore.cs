using Belrorex.Core.Domain.Flock;

namespace Belrorex.Core.Application.Interfaces.Flock;

/// <summary>Saves population configs by name and reads them back.</summary>
public interface IFlockPopulationConfigStore
{
    /// <summary>Saves <paramref name="config"/>, replacing any config of the same name.</summary>
    Result Save(FlockPopulationConfig config);

    /// <summary>The names of the saved configs, in order.</summary>
    IReadOnlyList<string> ListNames();

    /// <summary>The config saved as <paramref name="name"/>, or a NOT_FOUND failure.</summary>
    Result<FlockPopulationConfig> Load(string name);
}
