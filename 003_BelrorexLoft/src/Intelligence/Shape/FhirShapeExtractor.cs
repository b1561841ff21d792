using System.Text.Json;

namespace Belrorex.Loft.Intelligence.Shape;

/// <summary>
/// Shape extraction for FHIR content in JSON form.
///
/// <para>The walk: <c>.resourceType</c> as the container, <c>.&lt;element&gt;</c> paths
/// beneath it, <c>code</c> leaves carrying the sibling <c>system</c> as context, framework
/// metadata (<see cref="SkipElements"/>) skipped, and each Bundle
/// <c>.entry[*].resource</c> walked as a resource of its own. This extractor never
/// inspects individual element semantics, codes, or content values.
///
/// This component is the <see cref="IMessageShapeExtractor"/> for <see cref="StandardLabel"/>
/// ("FHIR"). Stateless apart from configuration.
/// </summary>
internal sealed class FhirShapeExtractor : IMessageShapeExtractor
{
    /// <summary>
    /// The standard label this extractor answers to.
    /// </summary>
    public const string StandardLabel = "FHIR";

    /// <summary>
    /// Maximum element nesting depth relative to the FHIR resource root. Deeper content
    /// stops the walk with <see cref="ShapeCoverage.DepthLimit"/>.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// Element names excluded from the shape: framework metadata, pure noise for
    /// structural comparison.
    /// </summary>
    private static readonly HashSet<string> SkipElements = new(StringComparer.Ordinal)
    {
        "id", "lastUpdated", "versionId", "fullUrl",
    };

    private readonly ShapeValueNormalizer _normalizer;

    public string Standard => StandardLabel;

    public FhirShapeExtractor(ShapeValueNormalizer? normalizer = null)
    {
        _normalizer = normalizer ?? new ShapeValueNormalizer();
    }

    /// <summary>
    /// Extracts the FHIR shape. Returns <see cref="MessageShape.Empty"/> for blank input or
    /// content that is not a JSON object, and
    /// <see cref="MessageShape.Unavailable(ShapeCoverage)"/>(<see cref="ShapeCoverage.InputLimit"/>)
    /// for input over 1 MiB.
    /// </summary>
    public MessageShape Extract(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return MessageShape.Empty;
        }

        // Defensive ceiling: 1 MiB.
        if (content.Length > MessageShape.MaxContentLength)
        {
            return MessageShape.Unavailable(ShapeCoverage.InputLimit);
        }

        var acc = new ShapeAccumulator(_normalizer);

        return WalkJson(content, acc);
    }

    private static MessageShape WalkJson(string content, ShapeAccumulator acc)
    {
        JsonDocument doc;
        try
        {
            // Malformed JSON is treated like blank input: it returns an empty shape instead of
            // throwing.
            doc = JsonDocument.Parse(content);
        }
        catch (JsonException)
        {
            return MessageShape.Empty;
        }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return MessageShape.Empty;
            }

            WalkResource(doc.RootElement, acc, depth: 0);
            return acc.Build();
        }
    }

    /// <summary>Walks one resource: the <c>.resourceType</c> container, then its elements.</summary>
    private static void WalkResource(JsonElement resource, ShapeAccumulator acc, int depth)
    {
        // Once the accumulator is invalidated, every walker stops at its next check, so the first
        // coverage failure is the one that sticks.
        if (!acc.IsComplete)
        {
            return;
        }

        // depth is counted from the top resource and goes up by one for each entry list and
        // element level. Nested Bundles therefore use up the same budget.
        if (depth > MaxDepth)
        {
            acc.Invalidate(ShapeCoverage.DepthLimit);
            return;
        }

        if (resource.ValueKind != JsonValueKind.Object)
        {
            acc.Invalidate(ShapeCoverage.Unreadable);
            return;
        }

        // A missing or non-string resourceType invalidates the whole shape instead of skipping
        // that resource.
        if (!resource.TryGetProperty("resourceType", out var rt) || rt.ValueKind != JsonValueKind.String)
        {
            acc.Invalidate(ShapeCoverage.Unreadable);
            return;
        }

        var parent = rt.GetString();
        if (string.IsNullOrEmpty(parent))
        {
            acc.Invalidate(ShapeCoverage.Unreadable);
            return;
        }

        acc.AddContainer(parent);

        foreach (var prop in resource.EnumerateObject())
        {
            if (!acc.IsComplete)
            {
                return;
            }

            // Skipped names are checked only by exact, case-sensitive name.
            if (prop.NameEquals("resourceType") || SkipElements.Contains(prop.Name))
            {
                continue;
            }

            // A Bundle's entries are resources of their own: each entry's resource walks
            // with its own .resourceType container and element paths. The Bundle itself
            // adds no container for "entry".
            if (parent == "Bundle" && prop.NameEquals("entry"))
            {
                WalkBundleEntries(prop.Value, acc, depth + 1);
                continue;
            }

            acc.AddContainer(parent + "." + prop.Name);
            Walk(parent + "." + prop.Name, prop.Value, acc, depth + 1);
        }
    }

    /// <summary>
    /// Each Bundle entry's <c>resource</c> walks as its own resource; anything else an
    /// entry carries (<c>fullUrl</c>, <c>link</c>) stays outside the shape.
    /// </summary>
    private static void WalkBundleEntries(JsonElement entries, ShapeAccumulator acc, int depth)
    {
        if (entries.ValueKind != JsonValueKind.Array)
        {
            acc.Invalidate(ShapeCoverage.Unreadable);
            return;
        }

        foreach (var entry in entries.EnumerateArray())
        {
            if (!acc.IsComplete)
            {
                return;
            }

            if (entry.ValueKind != JsonValueKind.Object)
            {
                acc.Invalidate(ShapeCoverage.Unreadable);
                return;
            }

            // An entry without a resource is skipped quietly, but an entry that is not an object
            // invalidates the shape.
            if (entry.TryGetProperty("resource", out var resource))
            {
                WalkResource(resource, acc, depth);
            }
        }
    }

    private static void Walk(string path, JsonElement element, ShapeAccumulator acc, int depth)
    {
        if (!acc.IsComplete)
        {
            return;
        }

        if (depth > MaxDepth)
        {
            acc.Invalidate(ShapeCoverage.DepthLimit);
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                WalkObject(path, element, acc, depth);
                break;
            case JsonValueKind.Array:
                // Array items keep the parent path and depth, so repeated elements merge into one
                // path with no index.
                foreach (var item in element.EnumerateArray())
                {
                    if (!acc.IsComplete)
                    {
                        return;
                    }

                    Walk(path, item, acc, depth);
                }

                break;
            case JsonValueKind.String:
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                acc.AddLeaf(path, ScalarText(element), declaredSystem: null);
                break;
            // Null / Undefined contribute nothing.
        }
    }

    private static void WalkObject(string path, JsonElement obj, ShapeAccumulator acc, int depth)
    {
        // The sibling system is read before the loop so a code leaf can carry it whichever order
        // the properties come in.
        string? sys = obj.TryGetProperty("system", out var sysEl) && sysEl.ValueKind == JsonValueKind.String
            ? sysEl.GetString()
            : null;

        foreach (var child in obj.EnumerateObject())
        {
            if (!acc.IsComplete)
            {
                return;
            }

            if (SkipElements.Contains(child.Name))
            {
                continue;
            }

            var childPath = path + "." + child.Name;

            // Only string codes take the system context. A code of any other type is walked as an
            // ordinary element without it.
            if (child.NameEquals("code") && child.Value.ValueKind == JsonValueKind.String)
            {
                acc.AddLeaf(childPath, child.Value.GetString() ?? string.Empty, sys);
                continue;
            }

            Walk(childPath, child.Value, acc, depth + 1);
        }
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.0 and 1 stay as different values.
    /// </summary>
    private static string ScalarText(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? string.Empty,
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => element.GetRawText(),
    };
}
