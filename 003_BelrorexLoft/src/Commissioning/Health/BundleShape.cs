using System.Text.Json;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>A searchset <c>Bundle</c>, reduced to the shape the gate inspects — the
/// type, the entry count, the advertised total and how many of its entries do not carry
/// the resource type the applicator asked for.</summary>
internal sealed record BundleShape(
    string BundleType,
    int EntryCount,
    int? Total,
    int MismatchedEntryTypes)
{
    /// <summary>Whether the bundle is a searchset — the only bundle type whose entries a
    /// read is entitled to take as the answers to its search.</summary>
    internal bool IsSearchSet =>
        string.Equals(BundleType, "searchset", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the bundle carries no answer at all — no entries, and (where
    /// stated) a total of zero.</summary>
    internal bool IsEmpty => Total is { } total ? total == 0 : EntryCount == 0;

    /// <summary>
    /// Reads a bundle's shape out of its raw response body. Returns <see langword="null"/>
    /// when the body is empty, is not valid JSON or is not a bundle at all.
    /// </summary>
    internal static BundleShape? Read(string body, string expectedResourceType)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            // Parse throws JsonException on malformed input, which the catch turns into null. Only
            // counts leave this block, so nothing refers to the disposed document.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("resourceType", out var typeElement)
                || typeElement.ValueKind != JsonValueKind.String
                || !string.Equals(typeElement.GetString(), "Bundle", StringComparison.Ordinal))
            {
                return null;
            }

            var bundleType = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;
            // A total that is not a whole number within Int32 range, such as 2.5 or 3000000000, is
            // read as absent, so IsEmpty falls back to the entry count.
            int? total = root.TryGetProperty("total", out var totalElement)
                && totalElement.ValueKind == JsonValueKind.Number
                && totalElement.TryGetInt32(out var declared)
                    ? declared
                    : null;

            var entries = 0;
            var mismatched = 0;
            if (root.TryGetProperty("entry", out var entry) && entry.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in entry.EnumerateArray())
                {
                    // Counted before the entry is inspected; the OperationOutcome branch below
                    // undoes this increment.
                    entries++;
                    if (element.ValueKind != JsonValueKind.Object
                        || !element.TryGetProperty("resource", out var resource)
                        || resource.ValueKind != JsonValueKind.Object
                        || !resource.TryGetProperty("resourceType", out var resourceType)
                        || resourceType.ValueKind != JsonValueKind.String)
                    {
                        // An entry without an object resource carrying a string resourceType still
                        // counts as an entry, and also as a mismatch.
                        mismatched++;
                        continue;
                    }

                    var type = resourceType.GetString();
                    if (string.Equals(type, "OperationOutcome", StringComparison.Ordinal))
                    {
                        // An outcome among the entries is a refusal carried inside the
                        // answer rather than around it; counted neither as a search
                        // result nor as a mismatch.
                        entries--;
                        continue;
                    }

                    // Ordinal comparison, so a resource type differing only in case counts as a
                    // mismatch.
                    if (!string.Equals(type, expectedResourceType, StringComparison.Ordinal))
                    {
                        mismatched++;
                    }
                }
            }

            return new BundleShape(bundleType, entries, total, mismatched);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
