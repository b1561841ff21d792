namespace Belrorex.Migrate.Sql;


/// <summary>
/// Projects source FHIR resources into relational staging rows. The resource itself is
/// never interpreted, only the handful of plumbing members needed to route it: patient
/// and encounter references, the resource type, and <c>meta.lastUpdated</c>. The raw JSON
/// line is preserved unchanged in the staging row.
/// </summary>
public sealed class FhirRelationalProjection
{
    /// <summary>
    /// The staging table that holds a given FHIR resource type, snake_cased:
    /// <c>MedicationDispense</c> becomes <c>medication_dispense</c>.
    /// </summary>
    public string TableNameFor(string fhirTypeName)
    {
        // Null, empty and whitespace-only names are rejected up front, so the name never comes out
        // empty.
        if (string.IsNullOrWhiteSpace(fhirTypeName))
        {
            throw new ArgumentException("FHIR type name is required.", nameof(fhirTypeName));
        }

        var name = new System.Text.StringBuilder(fhirTypeName.Length + 4);
        for (var index = 0; index < fhirTypeName.Length; index++)
        {
            var character = fhirTypeName[index];
            // Every upper-case letter after the first starts a new word, so runs of capitals split
            // per letter. For example, "ABC" becomes "a_b_c".
            if (char.IsUpper(character) && index > 0)
            {
                name.Append('_');
            }

            name.Append(char.ToLowerInvariant(character));
        }

        return name.ToString();
    }

    /// <summary>
    /// The <c>reference</c> members FHIR uses for the patient and encounter links,
    /// probed in order.
    /// </summary>
    private static readonly string[] PatientReferenceMembers = ["subject", "patient"];
    /// <summary>
    /// Probed in order, and the first member that yields a valid reference wins. For example,
    /// "encounter" is tried before "context".
    /// </summary>
    private static readonly string[] EncounterReferenceMembers = ["encounter", "context"];

    /// <summary>
    /// Routes one NDJSON line to its typed staging row, or returns null for anything that
    /// is not a JSON object (blank or unparseable) so an odd line never aborts the whole run.
    /// </summary>
    public FhirStagingRow? FromNdjsonLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        System.Text.Json.JsonDocument document;
        try
        {
            document = System.Text.Json.JsonDocument.Parse(line);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        // The document holds pooled buffers, so it is disposed once the row is built. Every value
        // read is copied to a string before then.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            // When resourceType is missing or not a string, the type is empty rather than null, so
            // the row is still returned.
            var resourceType =
                root.TryGetProperty("resourceType", out var typeValue) && typeValue.ValueKind == System.Text.Json.JsonValueKind.String
                    ? typeValue.GetString()
                    : string.Empty;
            // When id is missing or not a string, the id is empty.
            var id = root.TryGetProperty("id", out var idValue) && idValue.ValueKind == System.Text.Json.JsonValueKind.String
                ? idValue.GetString() ?? string.Empty
                : string.Empty;

            return new FhirStagingRow(
                id,
                ReferencedId(root, PatientReferenceMembers, "Patient"),
                ReferencedId(root, EncounterReferenceMembers, "Encounter"),
                LastUpdated(root),
                line)
            {
                ResourceType = resourceType,
            };
        }
    }

    private static string? ReferencedId(
        System.Text.Json.JsonElement root,
        string[] members,
        string expectedType)
    {
        foreach (var member in members)
        {
            // A member that is absent, not an object, or lacks a non-empty string reference is
            // skipped, and the next member is tried.
            if (!root.TryGetProperty(member, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                continue;
            }

            if (!value.TryGetProperty("reference", out var reference) || reference.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                continue;
            }

            var text = reference.GetString();
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            // The reference must name the expected type — "Patient/123" for "subject" —
            // and carry nothing after the id, so a malformed or mistyped reference reads as
            // "no relation" rather than being guessed at.
            var prefix = expectedType + "/";
            if (!text.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            var id = text[prefix.Length..];
            // Rejects "Patient/" and also "Patient/1/_history/2", since the latter has a slash
            // after the id.
            if (id.Length == 0 || id.Contains('/', StringComparison.Ordinal))
            {
                continue;
            }

            return id;
        }

        return null;
    }

    private static DateTimeOffset? LastUpdated(System.Text.Json.JsonElement root)
    {
        if (!root.TryGetProperty("meta", out var meta) || meta.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        if (!meta.TryGetProperty("lastUpdated", out var value) || value.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }

        // RoundtripKind keeps the offset written in the text. An unparseable timestamp gives null
        // rather than failing the line.
        return DateTimeOffset.TryParse(
            value.GetString(),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var parsed)
            ? parsed
            : null;
    }
}
