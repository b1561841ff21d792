using System.IO;
using System.Text.Json;

namespace Belrorex.Loft.Evidence;

/// <summary>
/// Loads a facility cost model from a JSON file. The file carries up to two optional
/// sections: "matrix" (the species price matrix) and "labor" (the labor cost basis).
/// A missing section falls back to the default matrix / no labor basis.
/// </summary>
public static class LoftCostConfig
{
    public const string FileName = "cost-config.json";

    /// <summary>
    /// Build a <see cref="CatchCostModel"/> from <paramref name="directory"/>/<see cref="FileName"/>,
    /// or from the compiled-in defaults when the file is absent. A missing file is not an
    /// error.
    /// </summary>
    public static CatchCostModel LoadModel(string directory)
    {
        var path = Path.Combine(directory, FileName);
        // Only a missing file falls back; an existing empty file reaches the parser and throws.
        if (!File.Exists(path)) return new CatchCostModel(CatchCostMatrix.Default, null);
        return FromJson(File.ReadAllText(path));
    }

    /// <summary>Parse the cost-config JSON. Each section is optional.</summary>
    public static CatchCostModel FromJson(string json)
    {
        // Malformed JSON throws from Parse, so a present but broken file fails the load instead of
        // falling back to defaults.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Starts from the default matrix so a file that omits "matrix", or gives it as a
        // non-object such as null or an array, still yields a full price matrix.
        var matrix = CatchCostMatrix.Default;
        if (root.TryGetProperty("matrix", out var m) && m.ValueKind == JsonValueKind.Object)
            matrix = CatchCostMatrix.FromJson(m.GetRawText());

        // Null here means no labor basis at all; a missing or non-object "labor" section leaves it
        // null rather than building an empty basis.
        LaborCostBasis? labor = null;
        if (root.TryGetProperty("labor", out var l) && l.ValueKind == JsonValueKind.Object)
            labor = LaborCostBasis.FromJson(l.GetRawText());

        return new CatchCostModel(matrix, labor);
    }
}
