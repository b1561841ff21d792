using System.Text.Json;

namespace Belrorex.Core.Generation;

/// <summary>
/// Reads a shared run: JSON with a <c>manifest</c> member is an envelope, any other JSON object a
/// bare manifest.
/// </summary>
public static class RunArtifactReader
{
    public static Result<RunArtifact> Read(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return Result<RunArtifact>.Failure(Error.Create("RUN_ARTIFACT_INVALID", "A run artifact is a JSON object."));

            var isEnvelope = document.RootElement.EnumerateObject()
                .Any(p => string.Equals(p.Name, "manifest", StringComparison.OrdinalIgnoreCase));
            if (isEnvelope)
            {
                var envelope = RunEnvelope.FromJson(text);
                return Result<RunArtifact>.Success(new RunArtifact(envelope.Manifest, envelope));
            }

            return Result<RunArtifact>.Success(new RunArtifact(GenerationRunManifest.FromJson(text), null));
        }
        catch (JsonException ex)
        {
            return Result<RunArtifact>.Failure(Error.Create("RUN_ARTIFACT_INVALID", "The run artifact cannot be read: " + ex.Message));
        }
    }

    public static Result<RunArtifact> ReadLink(string link)
    {
        var json = RunLinkCodec.Decode(link);
        return json.IsSuccess ? Read(json.Value) : Result<RunArtifact>.Failure(json.Error);
    }
}
