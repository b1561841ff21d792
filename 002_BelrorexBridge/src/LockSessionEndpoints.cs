/*
 * Exposes lock sessions over HTTP as an extension that adds seven routes to a caller-supplied
 * route group: list, create, fetch, rename and delete sessions, plus set and remove a single
 * locked value. Each handler resolves ILockSessionService from the request's services, awaits one
 * service call and turns its result into an ApiResponse envelope. A failed result becomes a 400
 * carrying the service's error code and message, except the single-session fetch, which goes
 * through ApiResults.NotFound. Returned sessions pass through ToDto, so every endpoint that
 * returns a session shares one wire shape.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Configuration;
using Belrorex.Core.Domain.Configuration.Entities;

namespace Belrorex.Bridge;

public static class LockSessionEndpoints
{
    /* -------------------------------- Mapping -------------------------------- */

    public static RouteGroupBuilder MapLockSessionEndpoints(this RouteGroupBuilder group)
    {
        // Because every session is projected through ToDto, a single failing result makes the
        // whole list return 400 rather than a partial list.
        group
            .MapGet(
                "/lock-sessions",
                async Task<IResult> (
                    [FromServices] ILockSessionService sessions,
                    CancellationToken cancellationToken) =>
                {
                    var listed = await sessions.ListSessionsAsync(cancellationToken);
                    if (listed.IsFailure)
                    {
                        return Results.BadRequest(ApiResponse<IReadOnlyList<LockSessionDto>>.Fail(listed.Error.Code, listed.Error.Message));
                    }

                    return Results.Ok(ApiResponse<IReadOnlyList<LockSessionDto>>.Ok(
                        listed.Value.Select(ToDto).ToList()));
                })
            .Produces<ApiResponse<IReadOnlyList<LockSessionDto>>>();

        group
            .MapPost(
                "/lock-sessions",
                async Task<IResult> (
                    [FromBody] CreateLockSessionRequest request,
                    [FromServices] ILockSessionService sessions,
                    CancellationToken cancellationToken) =>
                {
                    // Parsing ignores case, so "abc" and "ABC" resolve to the same member. Text
                    // that matches no member returns INVALID_SCOPE before the service is reached,
                    // so no session is created.
                    if (!Enum.TryParse<LockScope>(request.Scope, ignoreCase: true, out var scope))
                    {
                        return Results.BadRequest(ApiResponse<LockSessionDto>.Fail(
                            "INVALID_SCOPE",
                            $"Unknown lock scope '{request.Scope}'."));
                    }

                    // CreateSessionAsync takes the cancellation token before InitialValues, so the
                    // initial values trail the token in the argument list.
                    var created = await sessions.CreateSessionAsync(
                        request.Name, scope, request.Description, cancellationToken, request.InitialValues);

                    return created.IsSuccess
                        ? Results.Ok(ApiResponse<LockSessionDto>.Ok(ToDto(created.Value)))
                        : Results.BadRequest(ApiResponse<LockSessionDto>.Fail(created.Error.Code, created.Error.Message));
                })
            .Produces<ApiResponse<LockSessionDto>>();

        group
            .MapGet(
                "/lock-sessions/{name}",
                async Task<IResult> (
                    string name,
                    [FromServices] ILockSessionService sessions,
                    CancellationToken cancellationToken) =>
                {
                    var session = await sessions.GetSessionAsync(name, cancellationToken);

                    // A missing or failed lookup goes through ApiResults.NotFound instead of the
                    // 400 path that the other handlers use.
                    return session.IsSuccess
                        ? Results.Ok(ApiResponse<LockSessionDto>.Ok(ToDto(session.Value)))
                        : ApiResults.NotFound(session.Error.Code, session.Error.Message);
                })
            .Produces<ApiResponse<LockSessionDto>>();

        group
            .MapPut(
                "/lock-sessions/{name}",
                async Task<IResult> (
                    string name,
                    [FromBody] RenameLockSessionRequest request,
                    [FromServices] ILockSessionService sessions,
                    CancellationToken cancellationToken) =>
                {
                    // The session is addressed by its current name from the route, and the new
                    // name and description come from the body. The response holds the session as
                    // the service returns it after the rename.
                    var updated = await sessions.RenameSessionAsync(name, request.NewName, request.Description, cancellationToken);

                    return updated.IsSuccess
                        ? Results.Ok(ApiResponse<LockSessionDto>.Ok(ToDto(updated.Value)))
                        : Results.BadRequest(ApiResponse<LockSessionDto>.Fail(updated.Error.Code, updated.Error.Message));
                })
            .Produces<ApiResponse<LockSessionDto>>();

        // The {fieldPath} parameter fills one route segment, so a field path containing '/' only
        // reaches this handler if the client encodes it.
        group
            .MapPut(
                "/lock-sessions/{name}/values/{fieldPath}",
                async Task<IResult> (
                    string name,
                    string fieldPath,
                    [FromBody] SetLockValueRequest request,
                    [FromServices] ILockSessionService sessions,
                    CancellationToken cancellationToken) =>
                {
                    var set = await sessions.SetValueAsync(name, fieldPath, request.Value, request.Reason, cancellationToken);

                    // On success the body echoes the field path from the route rather than the
                    // stored value, so a client that needs the value must fetch the session again.
                    return set.IsSuccess
                        ? Results.Ok(ApiResponse<string>.Ok(fieldPath))
                        : Results.BadRequest(ApiResponse<string>.Fail(set.Error.Code, set.Error.Message));
                })
            .Produces<ApiResponse<string>>();

        group
            .MapDelete(
                "/lock-sessions/{name}/values/{fieldPath}",
                async Task<IResult> (
                    string name,
                    string fieldPath,
                    [FromServices] ILockSessionService sessions,
                    CancellationToken cancellationToken) =>
                {
                    var removed = await sessions.RemoveValueAsync(name, fieldPath, cancellationToken);

                    // Like the set route, this echoes the route's field path and reports any
                    // service failure as a 400.
                    return removed.IsSuccess
                        ? Results.Ok(ApiResponse<string>.Ok(fieldPath))
                        : Results.BadRequest(ApiResponse<string>.Fail(removed.Error.Code, removed.Error.Message));
                })
            .Produces<ApiResponse<string>>();

        group
            .MapDelete(
                "/lock-sessions/{name}",
                async Task<IResult> (
                    string name,
                    [FromServices] ILockSessionService sessions,
                    CancellationToken cancellationToken) =>
                {
                    var removed = await sessions.RemoveSessionAsync(name, cancellationToken);

                    // The deleted session's route name is echoed back as the success payload.
                    return removed.IsSuccess
                        ? Results.Ok(ApiResponse<string>.Ok(name))
                        : Results.BadRequest(ApiResponse<string>.Fail(removed.Error.Code, removed.Error.Message));
                })
            .Produces<ApiResponse<string>>();

        return group;
    }

    /// <summary>
    /// Builds the wire form of a session. Scope becomes the enum member's text, and LockedValues
    /// becomes a dictionary keyed by FieldPath. ToDictionary throws if two locked values share a
    /// field path, so every endpoint returning that session would fail.
    /// </summary>
    private static LockSessionDto ToDto(LockSession session) => new()
    {
        Name = session.Name,
        Scope = session.Scope.ToString(),
        Description = session.Description,
        LockedValues = session.LockedValues.ToDictionary(v => v.FieldPath, v => v.Value),
        CreatedAt = session.CreatedAt
    };
}
