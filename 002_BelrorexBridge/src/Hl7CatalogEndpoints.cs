using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Application.Interfaces.Standards.HL7;

namespace Belrorex.Bridge;

public static class Hl7CatalogEndpoints
{
    public static RouteGroupBuilder MapHl7CatalogEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/hl7/message-types", async (
                [FromQuery] string? version,
                [FromServices] IEnumerable<IMessageGenerationPlugin> plugins,
                [FromServices] IHL7DataProviderFactory providerFactory) =>
            {
                // Normalize empty/whitespace to null so no per-version filtering is applied.
                var requestedVersion = string.IsNullOrWhiteSpace(version) ? null : version;

                // The version is checked before the plugin lookup, so an unsupported version is
                // rejected with 400 even when no HL7 plugin is registered.
                if (requestedVersion is not null &&
                    !providerFactory.IsVersionSupported(requestedVersion))
                {
                    return Results.BadRequest(ApiResponse<Hl7CatalogResponse>.Fail(
                        "UNSUPPORTED_VERSION",
                        $"HL7 version '{requestedVersion}' is not supported. Supported versions: {string.Join(", ", providerFactory.GetSupportedVersions())}."));
                }

                IMessageGenerationPlugin? hl7Plugin = plugins
                    .FirstOrDefault(p => string.Equals(p.StandardName, "hl7", StringComparison.OrdinalIgnoreCase));

                // A missing HL7 plugin is not an error; the caller gets 200 with an empty family
                // list.
                if (hl7Plugin is null)
                {
                    return Results.Ok(ApiResponse<Hl7CatalogResponse>.Ok(new Hl7CatalogResponse
                    {
                        Standard = "hl7",
                        Families = new()
                    }));
                }

                // Ordinal sorting keeps the output order the same on every call, with uppercase
                // codes sorting before lowercase ones.
                var families = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);

                // GetSupportedMessageTypes returns the parser's supported types — the
                // UNION of all HL7 versions the parser knows about, regardless of the
                // caller's requested version. To restrict the catalog we intersect the
                // parser's supported types with the per-version trigger events provider's
                // available events for the requested version, so consumers only see
                // events that are valid for the version they asked for.
                //
                // When no version is specified, fall back to the union-of-everything
                // behavior so callers can still enumerate the full supported set.
                IEnumerable<string> supportedTypes = hl7Plugin.GetSupportedMessageTypes();
                if (requestedVersion is not null)
                {
                    var triggerEvents = providerFactory.GetTriggerEventProvider(requestedVersion);
                    var eventsResult = await triggerEvents.GetAvailableTriggerEventsAsync();
                    // A failed event lookup returns 400 rather than the unfiltered catalog, so the
                    // response never lists events outside the requested version.
                    if (eventsResult.IsFailure)
                    {
                        return Results.BadRequest(ApiResponse<Hl7CatalogResponse>.Fail(
                            "QUERY_ERROR",
                            $"Unable to load the HL7 v{requestedVersion} message catalog: {eventsResult.Error.Message}"));
                    }

                    // Case-insensitive, so a parser type "adt^a01" still matches a provider code
                    // "ADT_A01".
                    var available = eventsResult.Value.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // The trigger events provider returns codes with underscores (e.g. QRY_A19);
                    // the parser uses carets (QRY^A19). Normalize caret -> underscore for the
                    // intersection test, but emit the original caret form to callers.
                    supportedTypes = supportedTypes.Where(type =>
                        available.Contains(type.Replace('^', '_')));
                }

                // The Where filter is lazy and runs only here. Duplicate types collapse because
                // each family's triggers are a set.
                foreach (var type in supportedTypes)
                {
                    var caretIndex = type.IndexOf('^');
                    // This branch needs a non-empty family, so a type starting with a caret is
                    // treated whole as a family. A trailing caret, as in "ADT^", adds an empty
                    // trigger. A caret-less type never clears triggers already collected for that
                    // family.
                    if (caretIndex > 0)
                    {
                        var family = type[..caretIndex];
                        var trigger = type[(caretIndex + 1)..];
                        if (!families.TryGetValue(family, out var triggers))
                        {
                            triggers = new SortedSet<string>(StringComparer.Ordinal);
                            families[family] = triggers;
                        }
                        triggers.Add(trigger);
                    }
                    else if (!families.ContainsKey(type))
                    {
                        // Type with no caret — treat the whole string as a family with
                        // no trigger events so it still shows up in the catalog.
                        families[type] = new SortedSet<string>(StringComparer.Ordinal);
                    }
                }

                var response = new Hl7CatalogResponse
                {
                    Standard = "hl7",
                    Families = families.Select(kvp => new Hl7FamilyDto
                    {
                        Family = kvp.Key,
                        TriggerEvents = kvp.Value.ToList()
                    }).ToList()
                };

                return Results.Ok(ApiResponse<Hl7CatalogResponse>.Ok(response));
            })
            .Produces<ApiResponse<Hl7CatalogResponse>>();

        return group;
    }
}
