using Belrorex.Core.Domain.Configuration.Entities;
using Belrorex.Core.Domain.Conformance;
using Belrorex.Core.Domain.Flock;
using Belrorex.Core.Domain.Transformation.Entities;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Domain.Recipes;

/// <summary>
/// The install gate's verdict on a recipe, with its payload read as its kind's type (only that
/// one member is set).
/// </summary>
public sealed record RecipeInstallValidation
{
    public bool IsValid => Violations.Count == 0;

    public IReadOnlyList<RecipeViolation> Violations { get; init; } = [];

    public VendorConfiguration? VendorProfile { get; init; }

    public WorkflowScenario? Workflow { get; init; }

    public ConformEndpointSet? ConformEndpointSet { get; init; }

    public FlockPopulationConfig? FlockPopulationConfig { get; init; }

    public EngagementPack? EngagementPack { get; init; }

    public GenerationRunManifest? GenerationConfig { get; init; }
}
