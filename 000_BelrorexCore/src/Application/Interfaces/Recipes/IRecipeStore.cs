using Belrorex.Core.Domain.Recipes;

namespace Belrorex.Core.Application.Interfaces.Recipes;

/// <summary>
/// Where installed recipes are written, one file a recipe by kind, and the record of which
/// recipe each file came from. Each path's folder exists once the path is handed out.
/// </summary>
public interface IRecipeStore
{
    string GetSharedProfilePath(string name);

    string GetSharedWorkflowPath(string name);

    string GetSharedConformPath(string name);

    string GetSharedFlockPath(string name);

    string GetSharedEngagementPath(string name);

    /// <summary>The path of an installed generation manifest (<c>&lt;name&gt;.manifest.json</c>).</summary>
    string GetManifestPath(string name);

    /// <summary>Records that <paramref name="path"/> holds recipe <paramref name="recipeId"/>, replacing an earlier record of the path.</summary>
    void RecordProvenance(string path, string recipeId, string? forkedFrom);

    /// <summary>The installed recipes whose files still exist.</summary>
    IReadOnlyList<RecipeProvenanceRecord> ListProvenance();
}
