using System.Text.Json;
using System.Text.RegularExpressions;

namespace Belrorex.Core.Recipes;

/// <summary>
/// Finds the regex patterns a recipe payload carries (members named <c>regex</c> or
/// <c>pattern</c>, and <c>pattern=…</c> field rules) and says which are unsafe to run.
/// </summary>
public static class RecipeGuards
{
    /// <summary>A group with a quantifier inside that is itself quantified, e.g. <c>(a+)+</c>.</summary>
    private static readonly Regex NestedQuantifier = new(@"\((?:[^()\\]|\\.)*[+*](?:[^()\\]|\\.)*\)\s*(?:[+*]|\{\d*,\d*\})", RegexOptions.Compiled);

    /// <summary>Each pattern with its JSON path (e.g. <c>$.endpoints[0].pattern</c>).</summary>
    public static IReadOnlyList<(string, string)> CollectRegexPatterns(JsonElement payload)
    {
        var found = new List<(string, string)>();
        Walk(payload, "$", null, found);
        return found;
    }

    /// <summary>Why the pattern is unsafe (does not compile, or may backtrack catastrophically), or null.</summary>
    public static string? Problem(string pattern)
    {
        try
        {
            _ = new Regex(pattern, RegexOptions.None, TimeSpan.FromMilliseconds(100));
        }
        catch (ArgumentException ex)
        {
            return "does not compile: " + ex.Message;
        }

        return NestedQuantifier.IsMatch(pattern) ? "nested quantifier may backtrack catastrophically" : null;
    }

    private static void Walk(JsonElement element, string path, string? name, List<(string, string)> found)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                    Walk(property.Value, $"{path}.{property.Name}", property.Name, found);
                break;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                    Walk(item, $"{path}[{index++}]", name, found);
                break;
            case JsonValueKind.String:
                var text = element.GetString() ?? string.Empty;
                if (name is not null && (name.Equals("regex", StringComparison.OrdinalIgnoreCase) || name.Equals("pattern", StringComparison.OrdinalIgnoreCase)))
                    found.Add((path, text));
                else if (text.StartsWith("pattern=", StringComparison.Ordinal))
                    found.Add((path, text["pattern=".Length..]));
                break;
        }
    }
}
