/*
 * Serves a read-only GET /ai/capabilities route that takes the capability catalog from dependency
 * injection and turns its manifest into JSON-ready response records. The result is wrapped in the
 * ApiResponse envelope inside a 200 result. Enum values become lowercase string tokens. The effect
 * and entitlement enums get hyphenated names, and projections are sorted by surface. ToResponse is
 * pure mapping, so the route handler is its only caller shown here.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Endpoints;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>
/// Lumen self-description routes. Read-only manifest endpoint.
/// </summary>
public static class LumenCapabilityEndpoints
{
    /// <summary>
    /// Routes are relative to the group's prefix, and the same group is returned so that further
    /// mappings can be chained.
    /// </summary>
    public static RouteGroupBuilder MapLumenCapabilityEndpoints(this RouteGroupBuilder group)
    {
        // The catalog is resolved from the request's services on each call, and GetManifest is
        // called each time with no caching here.
        _ = group.MapGet("/ai/capabilities", ([FromServices] ILumenCapabilityCatalog catalog) =>
        {
            var manifest = ToResponse(catalog.GetManifest());
            // The manifest is wrapped twice: first in the ApiResponse envelope as its payload,
            // then in a 200 OK result.
            return Results.Ok(ApiResponse<LumenCapabilityManifestResponse>.Ok(manifest));
        })
        .Produces<ApiResponse<LumenCapabilityManifestResponse>>(200);

        return group;
    }

    /// <summary>
    /// Plain enum members are written as ToString().ToLowerInvariant(), so a two-word member such
    /// as LocalWrite would become "localwrite". That is why the effect and entitlement helpers
    /// special-case their multi-word members. Projections are ordered by the numeric value of the
    /// Surface enum, not by the lowercase string that is emitted.
    /// </summary>
    internal static LumenCapabilityManifestResponse ToResponse(LumenCapabilityManifest manifest)
    {
        return new LumenCapabilityManifestResponse
        {
            SchemaVersion = manifest.SchemaVersion,
            Capabilities = [.. manifest.Capabilities.Select(capability => new LumenCapabilityResponse
            {
                Id = capability.Id,
                Product = ProductToken(capability.Product),
                OperationRef = capability.OperationRef,
                TaskFamilies = capability.TaskFamilies,
                InputArtifacts = capability.InputArtifacts,
                OutputArtifacts = capability.OutputArtifacts,
                Effect = EffectToken(capability.Effect),
                Entitlement = EntitlementToken(capability.Entitlement),
                DataClasses = [.. capability.DataClasses.Select(value => value.ToString())],
                AllowedLoci = [.. capability.AllowedLoci.Select(value => value.ToString())],
                RequiredCapabilities = new LumenModelRequirementsResponse
                {
                    Chat = capability.RequiredCapabilities.Chat,
                    StructuredOutput = capability.RequiredCapabilities.StructuredOutput,
                    ToolCalling = capability.RequiredCapabilities.ToolCalling,
                    MultiStep = capability.RequiredCapabilities.MultiStep,
                    MinimumContextTokens = capability.RequiredCapabilities.MinimumContextTokens
                },
                CostClass = capability.CostClass.ToString().ToLowerInvariant(),
                SupportsDryRun = capability.SupportsDryRun,
                RequiresApproval = capability.RequiresApproval,
                RequiresVerification = capability.RequiresVerification,
                RetryContract = capability.RetryContract.ToString().ToLowerInvariant(),
                Availability = capability.Availability.ToString().ToLowerInvariant(),
                UnavailableReason = capability.UnavailableReason,
                Projections = [.. capability.Projections
                    .OrderBy(projection => projection.Surface)
                    .Select(projection => new LumenCapabilityProjectionResponse
                    {
                        Surface = projection.Surface.ToString().ToLowerInvariant(),
                        State = projection.State.ToString().ToLowerInvariant(),
                        Name = projection.Name,
                        Reason = projection.Reason
                    })]
            })]
        };
    }

    private static string ProductToken(LumenProduct product) => product.ToString().ToLowerInvariant();

    /// <summary>
    /// Only LocalWrite and ExternalWrite get hyphens. Every other effect falls back to its
    /// lowercased member name.
    /// </summary>
    private static string EffectToken(LumenCapabilityEffect effect)
    {
        return effect switch
        {
            LumenCapabilityEffect.LocalWrite => "local-write",
            LumenCapabilityEffect.ExternalWrite => "external-write",
            _ => effect.ToString().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Unlike EffectToken, this has no name-based fallback. Any value other than ProductPaid or
    /// PlatformEnterprise, including an undefined numeric value, is emitted as "free".
    /// </summary>
    private static string EntitlementToken(LumenEntitlement entitlement)
    {
        return entitlement switch
        {
            LumenEntitlement.ProductPaid => "product-paid",
            LumenEntitlement.PlatformEnterprise => "platform-enterprise",
            _ => "free"
        };
    }
}

/// <summary>
/// The required members force every initializer to set the schema version and the capability list
/// at compile time.
/// </summary>
public sealed record LumenCapabilityManifestResponse
{
    public required string SchemaVersion { get; init; }
    public required IReadOnlyList<LumenCapabilityResponse> Capabilities { get; init; }
}

/// <summary>
/// Enum-backed fields are carried as strings here, so clients see the lowercase or hyphenated
/// tokens rather than numbers.
/// </summary>
public sealed record LumenCapabilityResponse
{
    public required string Id { get; init; }
    public required string Product { get; init; }
    public required string OperationRef { get; init; }
    public required IReadOnlyList<string> TaskFamilies { get; init; }
    public required IReadOnlyList<string> InputArtifacts { get; init; }
    public required IReadOnlyList<string> OutputArtifacts { get; init; }
    public required string Effect { get; init; }
    public required string Entitlement { get; init; }
    public required IReadOnlyList<string> DataClasses { get; init; }
    public required IReadOnlyList<string> AllowedLoci { get; init; }
    public required LumenModelRequirementsResponse RequiredCapabilities { get; init; }
    public required string CostClass { get; init; }
    public required bool SupportsDryRun { get; init; }
    public required bool RequiresApproval { get; init; }
    public required bool RequiresVerification { get; init; }
    public required string RetryContract { get; init; }
    public required string Availability { get; init; }
    /// <summary>
    /// This is the only member that is not required and may be null; the mapper copies it over
    /// unchanged.
    /// </summary>
    public string? UnavailableReason { get; init; }
    public required IReadOnlyList<LumenCapabilityProjectionResponse> Projections { get; init; }
}
