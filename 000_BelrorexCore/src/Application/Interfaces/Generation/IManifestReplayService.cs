using Belrorex.Core.Generation;

namespace Belrorex.Core.Application.Interfaces.Generation;

/// <summary>Generates a run again from its manifest.</summary>
public interface IManifestReplayService
{
    /// <summary>
    /// The messages the manifest's standard, type, count, version, seed and clock generate; a
    /// failure when generation refuses them.
    /// </summary>
    Task<Result<ManifestReplayResult>> ReplayAsync(GenerationRunManifest manifest);
}
