using System.Text.Json;
using Belrorex.Core.Domain.Recipes;

namespace Belrorex.Core.Recipes;

/// <summary>Reads a recipe envelope from its JSON or from its link.</summary>
public static class RecipeArtifactReader
{
    public static Result<RecipeEnvelope> Read(string json)
    {
        try
        {
            return Result<RecipeEnvelope>.Success(RecipeEnvelope.FromJson(json));
        }
        catch (JsonException ex)
        {
            return Result<RecipeEnvelope>.Failure(Error.Create("RECIPE_ARTIFACT_INVALID", "The recipe cannot be read: " + ex.Message));
        }
    }

    public static Result<RecipeEnvelope> ReadLink(string link)
    {
        var json = RecipeLinkCodec.Decode(link);
        return json.IsSuccess ? Read(json.Value) : Result<RecipeEnvelope>.Failure(json.Error);
    }
}
