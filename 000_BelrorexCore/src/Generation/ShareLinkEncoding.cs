using System.IO.Compression;
using System.Text;

namespace Belrorex.Core.Generation;

/// <summary>
/// The payload of a share link: the JSON deflated and written base64url, after a scheme prefix
/// such as <c>belrorex://run/</c>.
/// </summary>
internal static class ShareLinkEncoding
{
    /// <summary>The longest link written; longer documents are shared as files instead.</summary>
    public const int MaxLinkLength = 16384;

    public static Result<string> Encode(string prefix, string json)
    {
        using var buffer = new MemoryStream();
        using (var deflate = new DeflateStream(buffer, CompressionLevel.SmallestSize))
        {
            deflate.Write(Encoding.UTF8.GetBytes(json));
        }

        var link = prefix + Convert.ToBase64String(buffer.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return link.Length <= MaxLinkLength
            ? Result<string>.Success(link)
            : Result<string>.Failure(Error.Create("LINK_TOO_LONG",
                $"The link would be {link.Length} characters, over the {MaxLinkLength} a link may hold; share the JSON instead."));
    }

    public static Result<string> Decode(string prefix, string link)
    {
        var body = link.Trim();
        if (!body.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return Result<string>.Failure(Error.Create("LINK_INVALID", $"A link starts with '{prefix}'."));

        try
        {
            var text = body[prefix.Length..].Replace('-', '+').Replace('_', '/');
            text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
            using var deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress);
            using var reader = new StreamReader(deflate, Encoding.UTF8);
            return Result<string>.Success(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is FormatException or InvalidDataException)
        {
            return Result<string>.Failure(Error.Create("LINK_INVALID", "The link is damaged: " + ex.Message));
        }
    }
}
