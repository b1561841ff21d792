using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Domain.Flock;
using Belrorex.Core.Domain.Recipes;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Application.Interfaces.Recipes;

/// <summary>
/// Builds shareable recipes (redacted, checked and sealed with their id) and gates the install
/// of received ones.
/// </summary>
public interface IRecipeService
{
    RecipeBuildResult BuildGenerationConfigRecipe(GenerationRunManifest manifest, RunMeta meta, string? forkedFrom);

    RecipeBuildResult BuildConformEndpointRecipe(ConformEndpointSet endpointSet, RunMeta meta, string? forkedFrom);

    RecipeBuildResult BuildFlockPopulationConfigRecipe(FlockPopulationConfig config, RunMeta meta, string? forkedFrom);

    /// <summary>
    /// The install gate: the envelope must be of this format, match its id (a changed recipe does
    /// not), carry no PHI in its text, no unsafe regex, and a payload its kind can read and use.
    /// </summary>
    RecipeInstallValidation ValidateForInstall(RecipeEnvelope envelope);
}
