using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrorex.Core.Domain.Recipes;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Recipes;

/// <summary>
/// A recipe's id: <c>rcp_</c> and the first 32 hex digits of the SHA-256 over the envelope's
/// canonical JSON without its id, so changing any part of a recipe (payload, meta, redaction or
/// provenance) changes the id it should carry.
/// </summary>
public static class RecipeIdentity
{
    public static string Compute(RecipeEnvelope envelope)
    {
        var node = JsonNode.Parse(envelope.ToJson())!.AsObject();
        node.Remove("recipeId");
        var canonical = CanonicalJson.Of(node.ToJsonString());
        return "rcp_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..32].ToLowerInvariant();
    }

    /// <summary>The envelope carrying its computed id.</summary>
    public static RecipeEnvelope Seal(RecipeEnvelope envelope) => envelope with { RecipeId = Compute(envelope) };
}
