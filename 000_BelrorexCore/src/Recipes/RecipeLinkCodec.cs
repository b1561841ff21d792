using Belrorex.Core.Domain.Recipes;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Recipes;

/// <summary>Writes a recipe envelope as a <c>belrorex://recipe/…</c> link and reads one back.</summary>
public static class RecipeLinkCodec
{
    public const string Prefix = "belrorex://recipe/";

    public static bool IsLink(string? text) =>
        text is not null && text.TrimStart().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The envelope's link; a failure when it would be too long.</summary>
    public static Result<string> Encode(RecipeEnvelope envelope) => ShareLinkEncoding.Encode(Prefix, envelope.ToJson());

    /// <summary>The JSON a link carries.</summary>
    public static Result<string> Decode(string link) => ShareLinkEncoding.Decode(Prefix, link);
}
