using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Services.MessageGeneration;

/// <summary>
/// Replays a manifest through <see cref="IMessageGenerationService"/> with its seed, clock and
/// version, so a run made under the same rules comes out the same.
/// </summary>
public sealed class ManifestReplayService : IManifestReplayService
{
    private readonly IMessageGenerationService _generation;

    public ManifestReplayService(IMessageGenerationService generation) => _generation = generation;

    public async Task<Result<ManifestReplayResult>> ReplayAsync(GenerationRunManifest manifest)
    {
        var options = new GenerationOptions
        {
            Seed = manifest.RootSeed,
            AsOf = manifest.AsOf,
            Hl7Version = manifest.Hl7Version,
            Hl7VersionExplicit = true,
        };

        var generated = await _generation.GenerateSyntheticDataAsync(manifest.Standard, manifest.MessageType, manifest.Count, options);
        if (generated.IsFailure) return Result<ManifestReplayResult>.Failure(generated.Error);

        return Result<ManifestReplayResult>.Success(new ManifestReplayResult
        {
            Messages = generated.Value,
            EffectiveSeed = manifest.RootSeed,
            DeterminismVersionMismatch = manifest.DeterminismVersion != GenerationDeterminism.Version,
        });
    }
}
