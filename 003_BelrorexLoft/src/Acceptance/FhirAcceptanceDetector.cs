/*
 * Turns a FHIR JSON reply into one acceptance signal, and a FHIR request Bundle into a dispatch
 * expectation. Content passes TryParse first and is then routed on resourceType. An
 * OperationOutcome is classified by its issue severities. A response Bundle classifies each entry
 * from its HTTP status, refines accepted entries with any embedded OperationOutcome, and folds the
 * entries into one aggregate. The Bundle's identifier.value is the correlation id in both
 * directions, and unexpected shapes yield null or Unclassified instead of an exception.
 */
using System.Text.Json;

namespace Belrorex.Loft.Acceptance;

/// <summary>
/// Acceptance detector for a JSON FHIR resource that a receiver sends back. The resource is either
/// an OperationOutcome or a transaction-response/batch-response Bundle.
/// Each entry's <c>response.status</c> classifies that entry. The status is an HTTP-style code,
/// possibly followed by a reason phrase. The message as a whole reflects the entries taken
/// together. When a successful entry carries a <c>response.outcome</c> OperationOutcome, that
/// outcome refines the entry's classification. A non-OperationOutcome resource there makes the
/// entry Unclassified.
/// </summary>
public sealed class FhirAcceptanceDetector : IAcceptanceDetector
{
    /// <summary>
    /// Replies are read only from response bundle types and dispatches only from request bundle
    /// types, so no Bundle is read as both. Matching is ordinal and case-sensitive.
    /// </summary>
    private static readonly string[] ResponseBundleTypes = ["transaction-response", "batch-response"];
    private static readonly string[] RequestBundleTypes = ["transaction", "batch"];

    private readonly AcceptanceReasonCodes _reasonCodes;

    public FhirAcceptanceDetector(AcceptanceReasonCodes? reasonCodes = null)
    {
        _reasonCodes = reasonCodes ?? new AcceptanceReasonCodes();
    }

    public string Name => "fhir-response";

    public string Standard => "FHIR";

    public AcceptanceSignal? ReadAcceptance(string content)
    {
        var root = TryParse(content);
        if (root is null)
        {
            return null;
        }

        return ReadString(root.Value, "resourceType") switch
        {
            "OperationOutcome" => FromOperationOutcome(root.Value),
            "Bundle" => FromBundle(root.Value),
            _ => null,
        };
    }

    public DispatchExpectation? ReadDispatch(string content)
    {
        var root = TryParse(content);
        if (root is null || ReadString(root.Value, "resourceType") != "Bundle")
        {
            return null;
        }

        var type = ReadString(root.Value, "type");
        if (type is null || !RequestBundleTypes.Contains(type, StringComparer.Ordinal))
        {
            return null;
        }

        var identifier = ReadIdentifierValue(root.Value);
        return identifier is null ? null : new DispatchExpectation(identifier, null);
    }

    private AcceptanceSignal? FromBundle(JsonElement root)
    {
        var bundleType = ReadString(root, "type");
        if (bundleType is null || !ResponseBundleTypes.Contains(bundleType, StringComparer.Ordinal))
        {
            return null;
        }

        // Holds one pair per entry, in entry order. The first pair's reason becomes the aggregate
        // reason when every entry is accepted.
        var entryOutcomes = new List<(AcceptanceOutcome Outcome, string ReasonCode)>();
        if (root.TryGetProperty("entry", out var entries) && entries.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in entries.EnumerateArray())
            {
                // A malformed entry still counts, as Unclassified, so below it forces the whole
                // Bundle to Unclassified instead of being skipped.
                if (entry.ValueKind != JsonValueKind.Object
                    || !entry.TryGetProperty("response", out var response)
                    || response.ValueKind != JsonValueKind.Object)
                {
                    entryOutcomes.Add((AcceptanceOutcome.Unclassified, "other"));
                    continue;
                }

                var status = ParseStatus(ReadString(response, "status"));
                // 2xx maps to Accepted, 4xx to Errored and 5xx to Rejected. 1xx, 3xx and an
                // unparseable status give Unclassified, and "404 Not Found" gives Errored.
                AcceptanceOutcome outcome = status.HasValue
                    ? status.Value switch
                    {
                        >= 200 and < 300 => AcceptanceOutcome.Accepted,
                        >= 400 and < 500 => AcceptanceOutcome.Errored,
                        >= 500 and < 600 => AcceptanceOutcome.Rejected,
                        _ => AcceptanceOutcome.Unclassified,
                    }
                    : AcceptanceOutcome.Unclassified;

                var entryReasonCode = status.HasValue
                    ? _reasonCodes.ForHttpStatus(status.Value)
                    : "other";

                // Only an accepted entry is refined by its outcome resource. A failing status
                // keeps its HTTP classification whatever the outcome says.
                if (outcome == AcceptanceOutcome.Accepted
                    && response.TryGetProperty("outcome", out var outcomeElement))
                {
                    if (ReadString(outcomeElement, "resourceType") != "OperationOutcome")
                    {
                        // A non-OperationOutcome resource in an entry's response.outcome has no
                        // defined reason semantics here, so the entry becomes Unclassified.
                        outcome = AcceptanceOutcome.Unclassified;
                    }
                    else
                    {
                        var detail = FromOperationOutcome(outcomeElement, positiveContext: true);
                        outcome = detail.Outcome;
                        // An entry still Accepted after refinement keeps its HTTP-derived reason.
                        // Otherwise the OperationOutcome's reason replaces it.
                        if (outcome != AcceptanceOutcome.Accepted)
                        {
                            entryReasonCode = detail.ReasonCode!;
                        }
                    }
                }

                entryOutcomes.Add((outcome, entryReasonCode));
            }
        }

        var identifier = ReadIdentifierValue(root);
        // Zero entries, or a single Unclassified entry, make the whole Bundle Unclassified with
        // reason "other".
        if (entryOutcomes.Count == 0 || entryOutcomes.Any(static s => s.Outcome == AcceptanceOutcome.Unclassified))
        {
            return new AcceptanceSignal(AcceptanceOutcome.Unclassified, "other", null, identifier, null);
        }

        var contributing = entryOutcomes
            .Where(s => s.Outcome is AcceptanceOutcome.Rejected or AcceptanceOutcome.Errored)
            .ToList();
        // With no rejected or errored entry, one AcceptedWithWarning entry lifts the whole Bundle
        // to AcceptedWithWarning.
        if (contributing.Count == 0)
        {
            var anyAcceptedWithWarning = entryOutcomes.Any(static s => s.Outcome == AcceptanceOutcome.AcceptedWithWarning);
            return new AcceptanceSignal(
                anyAcceptedWithWarning ? AcceptanceOutcome.AcceptedWithWarning : AcceptanceOutcome.Accepted,
                anyAcceptedWithWarning ? "OO-WARNING" : entryOutcomes[0].ReasonCode,
                null,
                identifier,
                null);
        }

        // Rejected outranks Errored, and ties go to the ordinally greatest reason code, so entry
        // order does not matter. For entries 201, 404 and 500, the contributing entries are 404
        // and 500. The 500 entry is decisive, and since 2 of 3 entries contributed, the aggregate
        // is PartiallyAccepted with the 500 reason.
        var decisive = contributing
            .OrderByDescending(static s => s.Outcome == AcceptanceOutcome.Rejected)
            .ThenByDescending(static s => s.ReasonCode, StringComparer.Ordinal)
            .First();

        var aggregate = contributing.Count < entryOutcomes.Count
            ? AcceptanceOutcome.PartiallyAccepted
            : decisive.Outcome;

        return new AcceptanceSignal(aggregate, decisive.ReasonCode, null, identifier, null);
    }

    /// <summary>
    /// Severities follow a strict precedence: fatal, then error, then any value other than warning
    /// or information, then warning, then information. An empty issue list gives Unclassified. A
    /// standalone OperationOutcome has positiveContext false, so one with only warnings or
    /// information counts as Rejected. Inside an accepted entry, the severities ["warning",
    /// "information"] give AcceptedWithWarning with the reason normalized from "OO-warning".
    /// </summary>
    private AcceptanceSignal FromOperationOutcome(JsonElement root, bool positiveContext = false)
    {
        var severities = new List<string>();
        if (root.TryGetProperty("issue", out var issues) && issues.ValueKind == JsonValueKind.Array)
        {
            foreach (var issue in issues.EnumerateArray())
            {
                var severity = ReadString(issue, "severity");
                // A missing or non-string severity is recorded as "unknown", so it blocks a
                // positive result unless fatal or error is also present.
                severities.Add(severity ?? "unknown");
            }
        }

        AcceptanceOutcome outcome;
        string? resolvedSeverity;
        if (severities.Contains("fatal"))
        {
            outcome = AcceptanceOutcome.Rejected;
            resolvedSeverity = "fatal";
        }
        else if (severities.Contains("error"))
        {
            outcome = AcceptanceOutcome.Errored;
            resolvedSeverity = "error";
        }
        else if (severities.Any(static s => s is not ("warning" or "information")))
        {
            outcome = AcceptanceOutcome.Unclassified;
            resolvedSeverity = null;
        }
        else if (severities.Contains("warning"))
        {
            outcome = positiveContext ? AcceptanceOutcome.AcceptedWithWarning : AcceptanceOutcome.Rejected;
            resolvedSeverity = "warning";
        }
        else if (severities.Contains("information"))
        {
            outcome = positiveContext ? AcceptanceOutcome.Accepted : AcceptanceOutcome.Rejected;
            resolvedSeverity = "information";
        }
        else
        {
            outcome = AcceptanceOutcome.Unclassified;
            resolvedSeverity = null;
        }

        var reason = resolvedSeverity is null ? "other" : _reasonCodes.Normalize("OO-" + resolvedSeverity);
        return new AcceptanceSignal(outcome, reason, null, null, null);
    }

    /// <summary>
    /// Returns identifier.value only when identifier is an object and value is a string. Otherwise
    /// the signal carries no correlation id.
    /// </summary>
    private static string? ReadIdentifierValue(JsonElement root)
    {
        if (!root.TryGetProperty("identifier", out var identifier) || identifier.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return ReadString(identifier, "value");
    }

    /// <summary>
    /// Accepts exactly three digits, optionally followed by a space and a phrase. "200 OK" and
    /// "200" give 200, while "2000", "20", " 200" and "2OO" give null, as does any code outside 100
    /// to 599.
    /// </summary>
    private static int? ParseStatus(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (raw.Length < 3 || (raw.Length > 3 && raw[3] != ' '))
        {
            return null;
        }

        var digits = raw[..3];
        if (!digits.All(static c => c is >= '0' and <= '9')
            || !int.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var status)
            || status is < 100 or > 599)
        {
            return null;
        }

        return status;
    }

    private static string? ReadString(JsonElement element, string property)
    {
        // Checking the kind first keeps TryGetProperty from throwing on arrays or primitives, such
        // as a non-object issue.
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(property, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    // Cap the size and require a JSON object, so an arbitrary body never reaches JsonDocument.Parse.
    private static JsonElement? TryParse(string content)
    {
        // These cheap checks reject oversized, blank and non-object content, including JSON arrays
        // and XML, before any parsing.
        if (content.Length > AcceptanceXmlReader.MaximumCharacters || string.IsNullOrWhiteSpace(content) || content.TrimStart().FirstOrDefault() != '{')
        {
            return null;
        }

        try
        {
            // Nesting deeper than 64 throws JsonException, which is caught below like any other
            // malformed input.
            using var document = JsonDocument.Parse(content, new JsonDocumentOptions { MaxDepth = 64 });
            // The root is cloned because the document is disposed when this block exits.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
