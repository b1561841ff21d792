/*
 * Maps a GET route that lists Lumen playbooks from the injected catalog. An optional product query
 * value filters the list. Without a filter, each playbook is shaped by ToSummaryResponse, which
 * gives step titles only. With a recognised product, ToResponse adds full step details and the
 * editable plan. The records below define the response payload that both projections fill.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Bridge.Decisions;

/// <summary>
/// Bridge endpoints for Lumen playbooks.
/// </summary>
public static class LumenPlaybookEndpoints
{
    public static RouteGroupBuilder MapLumenPlaybookEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet(
                "/ai/playbooks",
                ([FromQuery] string? product, [FromServices] LumenPlaybookCatalog catalog) =>
                {
                    // A null filter means every playbook is listed in summary form. A missing,
                    // empty or whitespace-only product leaves it null.
                    LumenProduct? filter = null;
                    if (!string.IsNullOrWhiteSpace(product))
                    {
                        // Parsing ignores case, so "Flock" and "flock" resolve to the same value.
                        // Any other text returns a bad-request result before the catalog is read.
                        if (!Enum.TryParse(product, ignoreCase: true, out LumenProduct parsed))
                            return ApiResults.BadRequest("INVALID_REQUEST", $"Unknown product '{product}'. Valid products: post, flock, loft, migrate.");

                        filter = parsed;
                    }

                    // The filter decides both which catalog overload is called and which
                    // projection is used. The sequence is lazy until ToArray runs when the
                    // response is built.
                    var playbooks = filter is null
                        ? catalog.GetPlaybooks().Select(ToSummaryResponse)
                        : catalog.GetPlaybooks(filter.Value).Select(ToResponse);

                    return Results.Ok(ApiResponse<LumenPlaybookListResponse>.Ok(new LumenPlaybookListResponse
                    {
                        Playbooks = playbooks.ToArray()
                    }));
                })
            .Produces<ApiResponse<LumenPlaybookListResponse>>(StatusCodes.Status200OK);

        // Returning the same group lets callers chain further mappings onto it.
        return group;
    }

    /// <summary>
    /// Copies the playbook header fields and step titles, but sets Steps and EditablePlan to null.
    /// An unfiltered listing therefore stays compact.
    /// </summary>
    internal static LumenPlaybookResponse ToSummaryResponse(LumenPlaybook playbook)
    {
        return new LumenPlaybookResponse
        {
            Id = playbook.Id,
            PlaybookId = playbook.PlaybookId,
            Version = playbook.Version,
            Product = playbook.ProductToken,
            Title = playbook.Title,
            Summary = playbook.Summary,
            InputArtifactKind = playbook.InputArtifactKind,
            SupportedExecutionBands = playbook.SupportedExecutionBands,
            StepTitles = playbook.Steps.Select(static step => step.Title).ToArray(),
            Steps = null,
            EditablePlan = null,
        };
    }

    /// <summary>
    /// Carries everything the summary has plus each step's details. Effect goes through
    /// LumenPlaybookIdentity.EffectToken, and RetryContract is its string form lowercased, so
    /// "Idempotent" would become "idempotent". EditablePlan comes from the playbook's
    /// ToEditablePlan.
    /// </summary>
    internal static LumenPlaybookResponse ToResponse(LumenPlaybook playbook)
    {
        return new LumenPlaybookResponse
        {
            Id = playbook.Id,
            PlaybookId = playbook.PlaybookId,
            Version = playbook.Version,
            Product = playbook.ProductToken,
            Title = playbook.Title,
            Summary = playbook.Summary,
            InputArtifactKind = playbook.InputArtifactKind,
            SupportedExecutionBands = playbook.SupportedExecutionBands,
            StepTitles = playbook.Steps.Select(static step => step.Title).ToArray(),
            Steps = playbook.Steps.Select(static step => new LumenPlaybookStepResponse
            {
                Id = step.Id,
                CapabilityId = step.CapabilityId,
                Tool = step.Tool,
                Title = step.Title,
                Effect = LumenPlaybookIdentity.EffectToken(step.Effect),
                RequiresApproval = step.RequiresApproval,
                RequiresVerification = step.RequiresVerification,
                RetryContract = step.RetryContract.ToString().ToLowerInvariant(),
                DependsOn = step.DependsOn,
                Checkpoint = step.Checkpoint,
                SupportedBands = step.SupportedBands,
                EngineOnlyDegradation = step.EngineOnlyDegradation,
                Optional = step.Optional,
            }).ToArray(),
            EditablePlan = playbook.ToEditablePlan(),
        };
    }
}

public sealed record LumenPlaybookListResponse
{
    /// <summary>
    /// Holds the projected playbooks in catalog order; it is empty when the catalog returns none.
    /// </summary>
    public required IReadOnlyList<LumenPlaybookResponse> Playbooks { get; init; }
}

public sealed record LumenPlaybookResponse
{
    public required string Id { get; init; }
    public required string PlaybookId { get; init; }
    public required int Version { get; init; }
    public required string Product { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public required string InputArtifactKind { get; init; }
    public required IReadOnlyList<string> SupportedExecutionBands { get; init; }
    /// <summary>
    /// Filled in both projections, so clients can show step names without the full step list.
    /// </summary>
    public required IReadOnlyList<string> StepTitles { get; init; }
    /// <summary>
    /// Null in summary responses and populated only when a product filter was given.
    /// </summary>
    public IReadOnlyList<LumenPlaybookStepResponse>? Steps { get; init; }
    /// <summary>
    /// Set only alongside Steps, from the playbook's ToEditablePlan, and null otherwise.
    /// </summary>
    public IReadOnlyList<string>? EditablePlan { get; init; }
}

public sealed record LumenPlaybookStepResponse
{
    public required string Id { get; init; }
    public required string CapabilityId { get; init; }
    public required string Tool { get; init; }
    public required string Title { get; init; }
    public required string Effect { get; init; }
    public required bool RequiresApproval { get; init; }
    public required bool RequiresVerification { get; init; }
    public required string RetryContract { get; init; }
    /// <summary>
    /// Copied as-is from the step's DependsOn list.
    /// </summary>
    public required IReadOnlyList<string> DependsOn { get; init; }
    public required bool Checkpoint { get; init; }
    public required IReadOnlyList<string> SupportedBands { get; init; }
    /// <summary>
    /// Copied from the step; it is the only step field left optional here.
    /// </summary>
    public string? EngineOnlyDegradation { get; init; }
    public required bool Optional { get; init; }
}
