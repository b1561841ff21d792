namespace Belrorex.Core.Generation;

/// <summary>Writes a run envelope as a <c>belrorex://run/…</c> link and reads one back.</summary>
public static class RunLinkCodec
{
    public const string Prefix = "belrorex://run/";

    public static bool IsLink(string? text) =>
        text is not null && text.TrimStart().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The envelope's link; a failure when it would be too long.</summary>
    public static Result<string> EncodeShareUrl(RunEnvelope envelope) => ShareLinkEncoding.Encode(Prefix, envelope.ToJson());

    /// <summary>The JSON a link carries.</summary>
    public static Result<string> Decode(string link) => ShareLinkEncoding.Decode(Prefix, link);
}
