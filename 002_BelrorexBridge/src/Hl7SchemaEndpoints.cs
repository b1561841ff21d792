/*
 * Serves the schema of one HL7 message type. The handler validates the query, resolves a trigger
 * event for the chosen version, then walks that trigger's segment list and looks each segment up
 * in the same version's segment provider, since both providers come from the factory keyed by one
 * version string. Each segment carries its field list plus a default generation probability and
 * repeat range. Bad input returns 400, an unknown message type 404, and every body is wrapped in
 * ApiResponse.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Standards.HL7;

namespace Belrorex.Bridge;

public static class Hl7SchemaEndpoints
{
    public static RouteGroupBuilder MapHl7SchemaEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/hl7/fields", async (
                [FromQuery] string? messageType,
                [FromQuery] string? version,
                [FromQuery] string? standard,
                [FromServices] IHL7DataProviderFactory providerFactory) =>
            {
                if (string.IsNullOrWhiteSpace(messageType))
                {
                    return Results.BadRequest(ApiResponse<Hl7SchemaResponse>.Fail(
                        "MISSING_MESSAGE_TYPE", "Query parameter 'messageType' is required (e.g. ADT^A01)."));
                }

                // The standard is lowercased before the check, so "HL7" or "Hl7" pass; a blank
                // value means "hl7", and the response echoes this lowercased form.
                var stdId = string.IsNullOrWhiteSpace(standard) ? "hl7" : standard!.ToLowerInvariant();
                if (stdId != "hl7")
                {
                    return Results.BadRequest(ApiResponse<Hl7SchemaResponse>.Fail(
                        "UNSUPPORTED_STANDARD", $"Standard '{standard}' not supported yet — only 'hl7' for v1."));
                }

                // A missing or blank version falls back to "2.3", which must still pass the
                // support check below.
                var ver = string.IsNullOrWhiteSpace(version) ? "2.3" : version!;
                if (!providerFactory.IsVersionSupported(ver))
                {
                    return Results.BadRequest(ApiResponse<Hl7SchemaResponse>.Fail(
                        "UNSUPPORTED_VERSION",
                        $"HL7 version '{ver}' is not supported. Supported versions: {string.Join(", ", providerFactory.GetSupportedVersions())}."));
                }

                // HL7 trigger event codes use underscores in the data files (ADT_A01,
                // ORU_R01, MDM_T02), even though the message type is written with a caret in
                // user-facing contexts (ADT^A01). Normalize to underscore form for provider lookups.
                var normalizedTriggerCode = messageType!.Replace('^', '_').ToUpperInvariant();

                // For example "adt^a01" is looked up as "ADT_A01".
                var triggerProvider = providerFactory.GetTriggerEventProvider(ver);
                var triggerResult = await triggerProvider.GetTriggerEventAsync(normalizedTriggerCode);
                // Any failure from the trigger lookup is reported as 404, not 400, whatever its
                // cause.
                if (triggerResult.IsFailure)
                {
                    return Results.NotFound(ApiResponse<Hl7SchemaResponse>.Fail(
                        "MESSAGE_TYPE_NOT_FOUND", $"No trigger event found for '{messageType}'."));
                }

                var trigger = triggerResult.Value;
                var segmentProvider = providerFactory.GetSegmentProvider(ver);

                var segments = new List<Hl7SegmentDto>();
                var seenSegments = new HashSet<string>(StringComparer.Ordinal);
                foreach (var segDef in trigger.Segments)
                {
                    // Group entries are skipped, so the response is a flat segment list; a segment
                    // code seen more than once is emitted only for its first occurrence, keeping
                    // that occurrence's optionality, repeatability and group path.
                    if (segDef.IsGroup) continue;
                    if (!seenSegments.Add(segDef.SegmentCode)) continue;

                    // A failed segment lookup does not abort the request: the segment is still
                    // listed with no fields, its name comes from the trigger's SegmentDesc, and a
                    // null description is passed to the repeat-range defaults.
                    var segResult = await segmentProvider.GetSegmentAsync(segDef.SegmentCode);
                    // Lengths of zero or less become null so the field shows no length instead of
                    // 0.
                    var fields = segResult.IsSuccess
                        ? segResult.Value.Fields.Select(f => new Hl7FieldDto
                            {
                                Position = f.Position,
                                Name = f.Name,
                                DataType = f.DataType,
                                Length = f.Length > 0 ? f.Length : null,
                                Optionality = f.Optionality,
                                Repeatability = f.Repeatability
                            }).ToList()
                        : new List<Hl7FieldDto>();

                    // Default probability + repeat range — populate so the UI can show
                    // defaults before the user tweaks anything.
                    var summaryDescription = segResult.IsSuccess ? segResult.Value.Description : null;
                    // Probability uses the segment's optionality and group path, while the repeat
                    // range below uses repeatability and the segment description.
                    var defaultProbability = Belrorex.Core.Infrastructure.Standards.HL7.MessageComposition.HL7SegmentStatistics
                        .DefaultProbability(segDef.SegmentCode, segDef.Optionality, segDef.GroupPath);
                    var (defaultMin, defaultMax) = Belrorex.Core.Infrastructure.Standards.HL7.MessageComposition.HL7SegmentStatistics
                        .DefaultRepeatRange(segDef.SegmentCode, segDef.Repeatability, summaryDescription);

                    segments.Add(new Hl7SegmentDto
                    {
                        Code = segDef.SegmentCode,
                        Name = segResult.IsSuccess ? segResult.Value.Name : segDef.SegmentDesc,
                        Optionality = segDef.Optionality,
                        Repeatability = segDef.Repeatability,
                        Fields = fields,
                        DefaultProbability = defaultProbability,
                        DefaultMinRepeat = defaultMin,
                        DefaultMaxRepeat = defaultMax
                    });
                }

                // MessageType is the provider's trigger code, not the caller's raw input.
                var response = new Hl7SchemaResponse
                {
                    Standard = stdId,
                    Version = ver,
                    MessageType = trigger.Code,
                    Segments = segments
                };

                return Results.Ok(ApiResponse<Hl7SchemaResponse>.Ok(response));
            })
            .Produces<ApiResponse<Hl7SchemaResponse>>();

        return group;
    }
}
