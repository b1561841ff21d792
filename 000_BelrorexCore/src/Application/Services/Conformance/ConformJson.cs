using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrorex.Core.Application.Services.Conformance;

/// <summary>The JSON settings conformance documents (projects, handoffs, shipped data) are read and written with.</summary>
internal static class ConformJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The file names of the shipped data files that start with <paramref name="prefix"/>.</summary>
    public static IEnumerable<string> ShippedFiles(string prefix)
    {
        const string Root = "Belrorex.Core.Data.";
        return typeof(ConformJson).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(Root + prefix, StringComparison.Ordinal))
            .Select(n => n[Root.Length..])
            .Order(StringComparer.Ordinal);
    }

    /// <summary>True when the id is usable as a file name: 1–64 letters, digits, '-' or '_'.</summary>
    public static bool IsSafeId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Writes <paramref name="json"/> to <paramref name="path"/> through a temporary file, so readers never see half a document.</summary>
    public static async Task WriteAtomicAsync(string path, string json, CancellationToken cancellationToken)
    {
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, json, cancellationToken);
        File.Move(temp, path, overwrite: true);
    }
}
