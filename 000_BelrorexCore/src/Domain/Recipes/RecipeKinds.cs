namespace Belrorex.Core.Domain.Recipes;

/// <summary>The kinds of payload a recipe carries, and each kind's payload schema.</summary>
public static class RecipeKinds
{
    public const string GenerationConfig = "generation-config";
    public const string VendorProfile = "vendor-profile";
    public const string ConformEndpoint = "conform-endpoint";
    public const string FlockPopulationConfig = "flock-population-config";
    public const string Workflow = "workflow";
    public const string EngagementPack = "engagement-pack";

    /// <summary>The payload schema written for <paramref name="kind"/>.</summary>
    public static string SchemaOf(string kind) => $"belrorex.{kind}/v1";
}
