/*
 * Registers four read-only GET lookups on a route group: a diagnosis-code text search, and HL7
 * field, table and data-type references. Each handler wraps its payload in the ApiResponse
 * envelope, answering 400 with INVALID_REQUEST for missing or malformed query input and 404 with
 * NOT_FOUND when the provider reports no match. The three HL7 handlers pick their data through
 * ResolveVersion and the injected provider factory. The field lookup chains two providers, finding
 * the field in the segment schema and then expanding its data type into components.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Core.Application.Interfaces.Standards.HL7;

public static class LookupEndpoints
{
    /// <summary>
    /// Caps how many diagnosis matches are returned; the cap applies after filtering, so the first
    /// 25 matches in source order are kept.
    /// </summary>
    private const int MaxResults = 25;

    /// <summary>
    /// Returns the same group it was given, so callers can keep chaining route registrations.
    /// </summary>
    public static RouteGroupBuilder MapLookupEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/lookup/icd10", async (
            [FromQuery] string q,
            [FromServices] IDiagnosisDataSource diagnoses) =>
        {
            // A blank query answers 200 with an empty list rather than 400, and never touches the
            // data source.
            if (string.IsNullOrWhiteSpace(q))
                return Results.Ok(ApiResponse<IReadOnlyList<LookupResultDto>>.Ok(new List<LookupResultDto>()));

            var term = q.Trim();
            // The full code list is fetched on every request and filtered in memory.
            var all = await diagnoses.GetDiagnosisCodesAsync();
            // Matches a case-insensitive substring of either code or description, so a term "abc"
            // matches a code "XABC1". Take runs before Select, so only kept rows are mapped.
            var results = all
                .Where(d => d.Code.Contains(term, StringComparison.OrdinalIgnoreCase)
                         || d.Description.Contains(term, StringComparison.OrdinalIgnoreCase))
                .Take(MaxResults)
                .Select(d => new LookupResultDto
                {
                    Code = d.Code,
                    Description = d.Description,
                    Category = d.Category
                })
                .ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<LookupResultDto>>.Ok(results));
        })
        .Produces<ApiResponse<IReadOnlyList<LookupResultDto>>>();

        group.MapGet("/lookup/field", async (
            [FromQuery] string segment,
            [FromQuery] int? position,
            [FromQuery] string? version,
            [FromServices] IHL7DataProviderFactory providers) =>
        {
            // Position is nullable so an absent parameter is caught here instead of silently
            // becoming 0.
            if (string.IsNullOrWhiteSpace(segment) || position is null)
                return Results.BadRequest(ApiResponse<FieldReferenceDto>.Fail("INVALID_REQUEST", "segment and position are required"));

            // Both providers are built for the same resolved version, so field and data type
            // definitions come from one version.
            var segmentProvider = providers.GetSegmentProvider(ResolveVersion(version));
            var dataTypeProvider = providers.GetDataTypeProvider(ResolveVersion(version));

            // The schema lookup uses the trimmed name, while the not-found message echoes the raw
            // input.
            var schemaResult = await segmentProvider.GetSegmentAsync(segment.Trim());
            if (!schemaResult.IsSuccess)
                return Results.NotFound(ApiResponse<FieldReferenceDto>.Fail("NOT_FOUND", $"Segment {segment} not found"));

            // Position is not range-checked; a number with no matching field falls through to the
            // 404 below.
            var field = schemaResult.Value.Fields.FirstOrDefault(f => f.Position == position.Value);
            if (field is null)
                return Results.NotFound(ApiResponse<FieldReferenceDto>.Fail("NOT_FOUND",
                    $"{schemaResult.Value.Code}.{position} not found"));

            IReadOnlyList<ComponentReferenceDto>? components = null;
            // A failed data-type lookup does not fail the request; components simply stay null, as
            // they do for a type with zero components.
            var dt = await dataTypeProvider.GetDataTypeAsync(field.DataType);
            if (dt.IsSuccess && dt.Value.Components.Count > 0)
            {
                components = dt.Value.Components
                    .Select(c => new ComponentReferenceDto
                    {
                        Position = c.Position,
                        Name = c.Name,
                        DataType = c.DataType
                    })
                    .ToList();
            }

            var result = new FieldReferenceDto
            {
                Segment = schemaResult.Value.Code,
                Position = field.Position,
                Name = field.Name,
                DataType = field.DataType,
                Optionality = field.Optionality,
                MaxLength = field.Length > 0 ? field.Length : null,
                Repeatability = string.IsNullOrEmpty(field.Repeatability) ? null : field.Repeatability,
                TableReference = field.TableId.HasValue && field.TableId.Value > 0
                    ? field.TableId.Value.ToString("D4")
                    : null,
                Components = components,
                Description = string.IsNullOrEmpty(field.Description) ? null : field.Description
            };

            return Results.Ok(ApiResponse<FieldReferenceDto>.Ok(result));
        })
        .Produces<ApiResponse<FieldReferenceDto>>();

        group.MapGet("/lookup/table", async (
            [FromQuery] string id,
            [FromQuery] string? version,
            [FromServices] IHL7DataProviderFactory providers) =>
        {
            // The id is trimmed and parsed as an integer, so "0076" and "76" both look up table
            // 76; anything non-numeric is rejected with 400.
            if (string.IsNullOrWhiteSpace(id) || !int.TryParse(id.Trim(), out var tableId))
                return Results.BadRequest(ApiResponse<TableReferenceDto>.Fail("INVALID_REQUEST",
                    "id must be a numeric HL7 table id"));

            var provider = providers.GetTableProvider(ResolveVersion(version));
            var result = await provider.GetTableAsync(tableId);
            if (!result.IsSuccess)
                return Results.NotFound(ApiResponse<TableReferenceDto>.Fail("NOT_FOUND",
                    $"Table {id} not found"));

            var response = new TableReferenceDto
            {
                TableId = result.Value.Id.ToString("D4"),
                TableName = result.Value.Name,
                Values = result.Value.Values.Select(v => new TableValueDto
                {
                    Code = v.Code,
                    Description = v.Description
                }).ToList()
            };

            return Results.Ok(ApiResponse<TableReferenceDto>.Ok(response));
        })
        .Produces<ApiResponse<TableReferenceDto>>();

        group.MapGet("/lookup/datatype", async (
            [FromQuery] string code,
            [FromQuery] string? version,
            [FromServices] IHL7DataProviderFactory providers) =>
        {
            if (string.IsNullOrWhiteSpace(code))
                return Results.BadRequest(ApiResponse<DataTypeReferenceDto>.Fail("INVALID_REQUEST", "code is required"));

            var provider = providers.GetDataTypeProvider(ResolveVersion(version));
            var result = await provider.GetDataTypeAsync(code.Trim());
            if (!result.IsSuccess)
                return Results.NotFound(ApiResponse<DataTypeReferenceDto>.Fail("NOT_FOUND",
                    $"Data type {code} not found"));

            var dt = result.Value;
            // No components is reported as null rather than an empty list, matching the field
            // lookup.
            var components = dt.Components.Count > 0
                ? dt.Components.Select(c => new ComponentReferenceDto
                {
                    Position = c.Position,
                    Name = c.Name,
                    DataType = c.DataType
                }).ToList()
                : null;

            var response = new DataTypeReferenceDto
            {
                Code = dt.Code,
                Name = dt.Name,
                Description = string.IsNullOrEmpty(dt.Description) ? null : dt.Description,
                Category = string.IsNullOrEmpty(dt.Category) ? null : dt.Category,
                Components = components
            };

            return Results.Ok(ApiResponse<DataTypeReferenceDto>.Ok(response));
        })
        .Produces<ApiResponse<DataTypeReferenceDto>>();

        return group;
    }

    /// <summary>
    /// A blank or missing version falls back to "2.3"; any other value is only trimmed and handed
    /// to the factory unchecked.
    /// </summary>
    private static string ResolveVersion(string? version)
    {
        return string.IsNullOrWhiteSpace(version) ? "2.3" : version.Trim();
    }
}
