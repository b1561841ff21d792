/*
 * Registers the Loft HTTP routes on a route group and turns each request into calls on the
 * interface, metrics, report, alert-case, saved-view and member services, wrapping most payloads
 * in ApiResponse. Handlers check query and body values first, then call a service and map its
 * Result to a status code through ToReadResult, ToCommandResult or ToSavedViewResult, which choose
 * 404, 409, 403 or 400 by reading the error message text. BuildAlertCaseQuery turns loose query
 * strings into one AlertCaseQuery, shared by the workbench listing and by saved-view drafts. Bulk
 * alert commands authorize every target before any write, then apply the action one target at a
 * time.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core;
using Belrorex.Loft.Alerts.Investigation;
using Belrorex.Loft.Metrics;
using Belrorex.Loft.Services;

/// <summary>
/// Minimal API endpoints for Belrorex Loft — local operational queue monitor.
/// </summary>
public static class LoftEndpoints
{
    /// <summary>
    /// Adds every Loft route to the given group and returns that same group so registration can be
    /// chained; all paths are relative to the prefix the group already carries.
    /// </summary>
    public static RouteGroupBuilder MapLoftEndpoints(this RouteGroupBuilder group)
    {
        // ===== Interfaces =====

        group.MapGet("/loft/interfaces", async (
            [FromServices] ILoftInterfaceManager interfaceManager) =>
        {
            var interfaces = await interfaceManager.ListAsync();
            return Results.Ok(ApiResponse<IReadOnlyList<InterfaceResponse>>.Ok(interfaces));
        });

        // Name and DirectoryPath are checked before CreateAsync, so a blank value returns 400
        // without creating anything or recording a metering event.
        group.MapPost("/loft/interfaces", async (
            [FromBody] CreateInterfaceRequest request,
            [FromServices] ILoftInterfaceManager interfaceManager,
            [FromServices] IUsageMeteringService metering) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest(ApiResponse<InterfaceResponse>.Fail(
                    "VALIDATION_ERROR", "Name is required."));

            if (string.IsNullOrWhiteSpace(request.DirectoryPath))
                return Results.BadRequest(ApiResponse<InterfaceResponse>.Fail(
                    "VALIDATION_ERROR", "DirectoryPath is required."));

            // Metering runs only after CreateAsync returns, so an exception from creation records
            // no event.
            var created = await interfaceManager.CreateAsync(request);
            await metering.RecordEventAsync("loft_message_monitored", 1); // Reuse existing event type for interface creation
            // The Location value is built by hand with an /api prefix, so it names the real route
            // only when this group is mounted under /api.
            return Results.Created($"/api/loft/interfaces/{created.Id}",
                ApiResponse<InterfaceResponse>.Ok(created));
        });

        group.MapGet("/loft/interfaces/{id}", async (
            string id,
            [FromServices] ILoftInterfaceManager interfaceManager) =>
        {
            var iface = await interfaceManager.GetAsync(id);
            return iface is not null
                ? Results.Ok(ApiResponse<InterfaceResponse>.Ok(iface))
                : Results.NotFound(ApiResponse<InterfaceResponse>.Fail("NOT_FOUND", $"Interface '{id}' not found."));
        });

        // Unlike creation, no field of the update body is checked here; a null result from
        // UpdateAsync is the only path to 404.
        group.MapPut("/loft/interfaces/{id}", async (
            string id,
            [FromBody] UpdateInterfaceRequest request,
            [FromServices] ILoftInterfaceManager interfaceManager) =>
        {
            var updated = await interfaceManager.UpdateAsync(id, request);
            return updated is not null
                ? Results.Ok(ApiResponse<InterfaceResponse>.Ok(updated))
                : Results.NotFound(ApiResponse<InterfaceResponse>.Fail("NOT_FOUND", $"Interface '{id}' not found."));
        });

        // Deletion answers 204 with no body on success, so only the 404 branch carries an
        // ApiResponse envelope.
        group.MapDelete("/loft/interfaces/{id}", async (
            string id,
            [FromServices] ILoftInterfaceManager interfaceManager) =>
        {
            var deleted = await interfaceManager.DeleteAsync(id);
            return deleted
                ? Results.NoContent()
                : Results.NotFound(ApiResponse<bool>.Fail("NOT_FOUND", $"Interface '{id}' not found."));
        });

        // ===== Metrics & Alerts =====

        group.MapGet("/loft/interfaces/{id}/metrics", async (
            string id,
            [FromQuery] int? sinceHours,
            [FromServices] ILoftInterfaceManager interfaceManager,
            [FromServices] ILoftMetricsStore metricsStore) =>
        {
            // The interface lookup only decides between 404 and a response; neither metrics store
            // call below receives the id.
            var iface = await interfaceManager.GetAsync(id);
            if (iface is null)
                return Results.NotFound(ApiResponse<MetricsResponse>.Fail(
                    "NOT_FOUND", $"Interface '{id}' not found."));

            // The window defaults to 24 hours for a missing, zero or negative value; sinceHours=6
            // gives six hours, sinceHours=-3 gives 24.
            var since = TimeSpan.FromHours(sinceHours is > 0 ? sinceHours.Value : 24);
            // Totals come from GetMetricsAsync and the per-hour list from GetHourlyMetricsAsync;
            // each hour bucket's start is formatted down to the hour, for example 2 PM on a given
            // day becomes that date followed by 14:00.
            var metrics = await metricsStore.GetMetricsAsync();
            var hourly = await metricsStore.GetHourlyMetricsAsync(since);

            var response = new MetricsResponse
            {
                TotalMessagesProcessed = metrics.TotalMessagesProcessed,
                TotalErrors = metrics.TotalErrors,
                TotalSuccesses = metrics.TotalSuccesses,
                ErrorRate = metrics.ErrorRate,
                LastMessageAt = metrics.LastMessageAt,
                LastErrorAt = metrics.LastErrorAt,
                StartedAt = metrics.StartedAt,
                UptimeSeconds = metrics.Uptime.TotalSeconds,
                HourlyBreakdown = hourly.Select(h => new HourlyBucketResponse
                {
                    Hour = h.Hour.ToString("yyyy-MM-dd HH:00"),
                    MessagesProcessed = h.MessagesProcessed,
                    Errors = h.Errors,
                    Successes = h.Successes
                }).ToList()
            };

            return Results.Ok(ApiResponse<MetricsResponse>.Ok(response));
        });

        group.MapGet("/loft/alerts", async (
            [FromQuery] string? severity,
            [FromQuery] int? sinceHours,
            [FromServices] ILoftMetricsStore metricsStore) =>
        {
            // Same window rule as the metrics route; severity is passed through unparsed, and null
            // means no severity filter.
            var since = TimeSpan.FromHours(sinceHours is > 0 ? sinceHours.Value : 24);
            var alerts = await metricsStore.GetRecentAlertsAsync(since, severity);

            // Ids are the entry's position in this result list, so alert-0 is simply the first
            // item and the same alert can get a different id when the window or severity changes.
            var response = alerts.Select((a, index) => new AlertResponse
            {
                Id = $"alert-{index}",
                FilePath = a.FilePath,
                Severity = a.Severity,
                Summary = a.Summary,
                Timestamp = a.Timestamp,
                ErrorCount = a.ErrorCount,
                WarningCount = a.WarningCount,
                MessageType = a.MessageType,
                SendingApplication = a.SendingApplication,
                InterfaceId = a.InterfaceId,
                AlertKind = a.AlertKind,
                Details = a.Details,
                StructuredDetails = ToAlertDetailsPayload(a.StructuredDetails),
                Acknowledged = false
            }).ToList();

            return Results.Ok(ApiResponse<IReadOnlyList<AlertResponse>>.Ok(response));
        });

        // Every filter is optional; BuildAlertCaseQuery supplies the default statuses, the cursor
        // decoding and the page-size clamp.
        group.MapGet("/loft/alerts/workbench", async (
            [FromQuery] string? search,
            [FromQuery] string? status,
            [FromQuery] string? severity,
            [FromQuery] string? alertClass,
            [FromQuery] string? alertKind,
            [FromQuery] string? interfaceId,
            [FromQuery] string? interfaceIdPrefix,
            [FromQuery] string? ownerId,
            [FromQuery] bool? acknowledged,
            [FromQuery] DateTime? from,
            [FromQuery] DateTime? to,
            [FromQuery] string? cursor,
            [FromQuery] int? limit,
            [FromServices] IAlertCaseService alerts) =>
        {
            var query = BuildAlertCaseQuery(
                search,
                status,
                severity,
                alertClass,
                alertKind,
                interfaceId,
                interfaceIdPrefix,
                ownerId,
                acknowledged,
                from,
                to,
                cursor,
                limit);

            // A failed query is treated as bad input and returned as 400 with the service's
            // message.
            var page = await alerts.QueryAsync(query);
            return page.IsSuccess
                ? Results.Ok(ApiResponse<AlertCasePage>.Ok(page.Value))
                : Results.BadRequest(ApiResponse<AlertCasePage>.Fail("VALIDATION_ERROR", page.Error.Message));
        });

        // The guid route constraint means a non-GUID id never reaches this handler; routing
        // rejects it before the lookup.
        group.MapGet("/loft/alerts/{id:guid}", async (
            Guid id,
            [FromServices] IAlertCaseService alerts) =>
        {
            var detail = await alerts.GetAsync(id);
            return detail.IsSuccess
                ? Results.Ok(ApiResponse<AlertCaseDetail>.Ok(detail.Value))
                : Results.NotFound(ApiResponse<AlertCaseDetail>.Fail("NOT_FOUND", detail.Error.Message));
        });

        // Occurrences and activity go through ToReadResult, so any service failure, not just a
        // missing case, becomes 404.
        group.MapGet("/loft/alerts/{id:guid}/occurrences", async (
            Guid id,
            [FromServices] IAlertCaseService alerts) =>
            ToReadResult(await alerts.GetOccurrencesAsync(id)));

        group.MapGet("/loft/alerts/{id:guid}/activity", async (
            Guid id,
            [FromServices] IAlertCaseService alerts) =>
            ToReadResult(await alerts.GetActivityAsync(id)));

        group.MapGet("/loft/workspaces/{workspaceId}/members", async (
            string workspaceId,
            [FromServices] IAlertWorkspaceMemberDirectory members) =>
        {
            var result = await members.ListAsync(workspaceId);
            return Results.Ok(ApiResponse<IReadOnlyList<AlertWorkspaceMember>>.Ok(result));
        });

        // ResolveActor turns a missing or blank actorId into local-operator, so anonymous calls
        // list views as that fixed actor.
        group.MapGet("/loft/workspaces/{workspaceId}/alert-views", async (
            string workspaceId,
            [FromQuery] string? actorId,
            [FromServices] IAlertSavedViewService views) =>
            ToSavedViewResult(await views.ListAsync(workspaceId, ResolveActor(actorId))));

        group.MapPost("/loft/workspaces/{workspaceId}/alert-views", async (
            string workspaceId,
            [FromBody] AlertSavedViewCommand request,
            [FromServices] IAlertSavedViewService views) =>
        {
            // The draft is parsed before the service is called, so an unknown visibility value
            // returns 400 without touching stored views.
            var draft = BuildSavedViewDraft(request);
            if (draft.IsFailure)
                return Results.BadRequest(ApiResponse<AlertSavedView>.Fail("VALIDATION_ERROR", draft.Error.Message));

            return ToSavedViewResult(await views.CreateAsync(
                workspaceId, ResolveActor(request.ActorId), draft.Value));
        });

        group.MapPut("/loft/workspaces/{workspaceId}/alert-views/{viewId:guid}", async (
            string workspaceId,
            Guid viewId,
            [FromBody] AlertSavedViewCommand request,
            [FromServices] IAlertSavedViewService views) =>
        {
            var draft = BuildSavedViewDraft(request);
            if (draft.IsFailure)
                return Results.BadRequest(ApiResponse<AlertSavedView>.Fail("VALIDATION_ERROR", draft.Error.Message));

            return ToSavedViewResult(await views.UpdateAsync(
                workspaceId, ResolveActor(request.ActorId), viewId, draft.Value));
        });

        // The actor comes from the query string here because this delete takes no body.
        group.MapDelete("/loft/workspaces/{workspaceId}/alert-views/{viewId:guid}", async (
            string workspaceId,
            Guid viewId,
            [FromQuery] string? actorId,
            [FromServices] IAlertSavedViewService views) =>
            ToSavedViewResult(await views.DeleteAsync(workspaceId, ResolveActor(actorId), viewId)));

        group.MapGet("/loft/alert-occurrences/{id:guid}/evidence", async (
            Guid id,
            [FromServices] IAlertCaseService alerts) =>
        {
            // Plain reads never reveal evidence and always act as local-operator, whatever the
            // caller is.
            var evidence = await alerts.GetEvidenceAsync(id, reveal: false, actorId: "local-operator");
            return ToReadResult(evidence);
        });

        group.MapPost("/loft/alert-occurrences/{id:guid}/evidence/reveal", async (
            Guid id,
            [FromBody] AlertVersionCommand request,
            [FromServices] IAlertCaseService alerts) =>
        {
            // Revealing uses the caller's actor and goes through ToCommandResult, so a denial can
            // surface as 403 instead of the 404 a plain read would give.
            var evidence = await alerts.GetEvidenceAsync(id, reveal: true, request.ActorId);
            return ToCommandResult(evidence);
        });

        group.MapPost("/loft/alerts/{id:guid}/acknowledge", async (
            Guid id,
            [FromBody] AlertVersionCommand request,
            [FromServices] IAlertCaseService alerts) =>
        {
            // ExpectedVersion is forwarded to the service; a failure whose message contains
            // version conflict becomes 409 through ToCommandResult.
            var record = await alerts.AcknowledgeAsync(id, request.ActorId, request.ExpectedVersion);
            return ToCommandResult(record);
        });

        group.MapPost("/loft/alerts/{id:guid}/assign", async (
            Guid id,
            [FromBody] AlertAssignmentCommand request,
            [FromServices] IAlertCaseService alerts) =>
        {
            // A blank or whitespace UserId becomes a null assignee, which is passed on as is;
            // DisplayName falls back to the user id when absent.
            var cloudUserId = string.IsNullOrWhiteSpace(request.UserId) ? null : request.UserId;
            var assignee = cloudUserId is null
                ? null
                : new AlertAssignee
                {
                    UserId = cloudUserId,
                    DisplayName = request.DisplayName ?? cloudUserId,
                    Email = request.Email
                };

            var record = await alerts.AssignAsync(id, assignee, request.ActorId, request.ExpectedVersion);
            return ToCommandResult(record);
        });

        group.MapPost("/loft/alerts/{id:guid}/status", async (
            Guid id,
            [FromBody] AlertStatusCommand request,
            [FromServices] IAlertCaseService alerts) =>
        {
            // Parsing ignores case, so Investigating and investigating both map to the same
            // status; any other text returns 400 before the service is called.
            if (!Enum.TryParse<AlertCaseStatus>(request.Status, ignoreCase: true, out var status))
                return Results.BadRequest(ApiResponse<AlertCaseRecord>.Fail(
                    "VALIDATION_ERROR", "Status must be open, investigating, or resolved."));

            var record = await alerts.SetStatusAsync(id, status, request.ActorId, request.ExpectedVersion);
            return ToCommandResult(record);
        });

        group.MapPost("/loft/alerts/{id:guid}/notes", async (
            Guid id,
            [FromBody] AlertNoteCommand request,
            [FromServices] IAlertCaseService alerts) =>
        {
            var note = await alerts.AddNoteAsync(
                id, request.Body, request.ActorId, request.ExpectedVersion);
            return ToCommandResult(note);
        });

        group.MapGet("/loft/alerts/{id:guid}/silences/preview", async (
            Guid id,
            [FromQuery] string scope,
            [FromQuery] string? actorId,
            [FromServices] IAlertCaseService alerts) =>
        {
            // Preview is lenient: an unrecognized or missing scope falls back to Fingerprint
            // instead of failing, unlike the create route below.
            if (!Enum.TryParse<AlertSilenceScope>(scope, ignoreCase: true, out var silenceScope))
                silenceScope = AlertSilenceScope.Fingerprint;

            var preview = await alerts.PreviewSilenceAsync(
                id, silenceScope, string.IsNullOrWhiteSpace(actorId) ? "local-operator" : actorId);
            return ToCommandResult(preview);
        });

        group.MapPost("/loft/alerts/{id:guid}/silences", async (
            Guid id,
            [FromBody] AlertSilenceCommand request,
            [FromServices] IAlertCaseService alerts) =>
        {
            // Creating a silence is strict about scope: text that does not parse returns 400 and
            // nothing is written.
            if (!Enum.TryParse<AlertSilenceScope>(request.Scope, ignoreCase: true, out var scope))
                return Results.BadRequest(ApiResponse<AlertSilenceRecord>.Fail(
                    "VALIDATION_ERROR", "Silence scope must be fingerprint, interface, or rule."));

            var silence = await alerts.CreateSilenceAsync(
                id, scope, request.Reason, request.ExpiresAt, request.ActorId, request.ExpectedVersion);
            return ToCommandResult(silence);
        });

        group.MapPost("/loft/alerts/{id:guid}/resolve", async (
            Guid id,
            [FromBody] AlertResolutionCommand request,
            [FromServices] IAlertCaseService alerts) =>
        {
            // An unknown resolution code is rejected here, so the service only ever receives a
            // parsed AlertResolutionCode.
            if (!Enum.TryParse<AlertResolutionCode>(request.ResolutionCode, ignoreCase: true, out var code))
                return Results.BadRequest(ApiResponse<AlertCaseRecord>.Fail(
                    "VALIDATION_ERROR", "Resolution code is invalid."));

            var record = await alerts.ResolveAsync(
                id, code, request.Note, request.ActorId, request.ExpectedVersion);
            return ToCommandResult(record);
        });

        group.MapPost("/loft/alerts/bulk", async (
            [FromBody] AlertBulkCommand request,
            [FromServices] IAlertCaseService alerts) =>
        {
            // Target count must be between 1 and 200 inclusive; an empty list or 201 targets both
            // return 400 before any authorization or write.
            if (request.Targets.Count < 1 || request.Targets.Count > 200)
                return Results.BadRequest(ApiResponse<IReadOnlyList<AlertCaseRecord>>.Fail(
                    "VALIDATION_ERROR", "Bulk commands require between 1 and 200 targets."));

            // Lower-casing once lets the switch below match acknowledge, Acknowledge and
            // ACKNOWLEDGE alike.
            var action = request.Action.ToLowerInvariant();
            // The assignee is built only for assign with a non-blank UserId; an assign with a
            // blank UserId passes a null assignee to every target.
            var assignee = action == "assign" && !string.IsNullOrWhiteSpace(request.UserId)
                ? new AlertAssignee
                {
                    UserId = request.UserId,
                    DisplayName = request.DisplayName ?? request.UserId,
                    Email = request.Email
                }
                : null;
            // Defaults used when the action is not silence; they are only read by the silence
            // branch of the switch.
            var silenceScope = AlertSilenceScope.Fingerprint;
            DateTime silenceExpiry = default;
            if (action == "silence")
            {
                // A bulk silence needs a reason and an expiry, checked before any write, so
                // request.Reason can be used as non-null later.
                if (string.IsNullOrWhiteSpace(request.Reason))
                    return Results.BadRequest(ApiResponse<IReadOnlyList<AlertCaseRecord>>.Fail(
                        "VALIDATION_ERROR", "A bulk silence requires a reason."));
                // The pattern both tests for a value and unwraps it, so expiresAt is a plain
                // DateTime inside this block.
                if (request.ExpiresAt is not { } expiresAt)
                    return Results.BadRequest(ApiResponse<IReadOnlyList<AlertCaseRecord>>.Fail(
                        "VALIDATION_ERROR", "A bulk silence requires an expiry."));
                // A blank scope keeps the Fingerprint default; a non-blank scope that fails to
                // parse returns 400.
                if (!string.IsNullOrWhiteSpace(request.Scope)
                    && !Enum.TryParse(request.Scope, ignoreCase: true, out silenceScope))
                    return Results.BadRequest(ApiResponse<IReadOnlyList<AlertCaseRecord>>.Fail(
                        "VALIDATION_ERROR", "Silence scope must be fingerprint, interface, or rule."));
                silenceExpiry = expiresAt;
            }

            // A bulk request is a multi-item contract. Authorize every affected
            // case before the first write so an authorization fault
            // cannot leave a misleading partial result.
            foreach (var preflight in request.Targets)
            {
                // The first target that fails authorization stops the request and its message goes
                // through ToCommandResult, so a forbidden: prefix yields 403.
                var authorization = await alerts.AuthorizeBulkAsync(preflight.Id, request.ActorId);
                if (authorization.IsFailure)
                    return ToCommandResult(Result<IReadOnlyList<AlertCaseRecord>>.Failure(authorization.Error.Message));
            }

            // Targets are processed in request order and the records come back in that same order.
            var results = new List<AlertCaseRecord>();
            foreach (var target in request.Targets)
            {
                // An unknown action only fails here, after authorization has run for every target;
                // since it fails on the first target, no write happens.
                var result = action switch
                {
                    "acknowledge" => await alerts.AcknowledgeAsync(
                        target.Id, request.ActorId, target.ExpectedVersion),
                    "investigate" => await alerts.SetStatusAsync(
                        target.Id, AlertCaseStatus.Investigating, request.ActorId, target.ExpectedVersion),
                    "open" => await alerts.SetStatusAsync(
                        target.Id, AlertCaseStatus.Open, request.ActorId, target.ExpectedVersion),
                    "assign" => await alerts.AssignAsync(
                        target.Id, assignee, request.ActorId, target.ExpectedVersion),
                    "silence" => await SilenceForBulkAsync(
                        alerts, target, request.ActorId, silenceScope, request.Reason!, silenceExpiry),
                    _ => Result<AlertCaseRecord>.Failure(
                        "Bulk action must be acknowledge, investigate, open, assign, or silence.")
                };
                // The first failing target ends the loop and returns its error; calls already made
                // for earlier targets are not undone, and their records are not returned.
                if (result.IsFailure)
                    return ToCommandResult(result);
                results.Add(result.Value);
            }
            return Results.Ok(ApiResponse<IReadOnlyList<AlertCaseRecord>>.Ok(results));
        });

        // ===== Status & Reports =====

        group.MapGet("/loft/status", async (
            [FromServices] ILoftMetricsStore metricsStore,
            [FromServices] ILoftInterfaceManager interfaceManager) =>
        {
            // Three independent reads feed one summary; the alert count always uses a fixed
            // 24-hour window.
            var metrics = await metricsStore.GetMetricsAsync();
            var interfaces = await interfaceManager.ListAsync();
            var alertCount = await metricsStore.GetAlertCountAsync(TimeSpan.FromHours(24));

            // Only an exact, case-sensitive active status counts as active; every other status,
            // including unknown ones, counts as stopped.
            var activeCount = interfaces.Count(i => i.Status == "active");
            var stoppedCount = interfaces.Count - activeCount;

            // Thresholds are 10 and 50 on ErrorRate: 9.9 gives healthy, 12 gives degraded, 50 or
            // more gives critical.
            var overallStatus = metrics.ErrorRate < 10 ? "healthy"
                : metrics.ErrorRate < 50 ? "degraded"
                : "critical";

            var response = new LoftStatusResponse
            {
                OverallStatus = overallStatus,
                ActiveInterfaces = activeCount,
                StoppedInterfaces = stoppedCount,
                TotalMessagesProcessed = metrics.TotalMessagesProcessed,
                TotalErrors = metrics.TotalErrors,
                ErrorRate = metrics.ErrorRate,
                RecentAlerts = alertCount,
                LastMessageAt = metrics.LastMessageAt
            };

            return Results.Ok(ApiResponse<LoftStatusResponse>.Ok(response));
        });

        group.MapGet("/loft/report", async (
            [FromQuery] string? format,
            [FromQuery] int? sinceHours,
            [FromServices] ILoftReportGenerator reportGenerator) =>
        {
            // Missing, zero or negative hours again default to 24.
            var since = TimeSpan.FromHours(sinceHours is > 0 ? sinceHours.Value : 24);
            // JSON is the default for a missing or blank format and is matched without case; any
            // other text, such as csv, yields the text report.
            var isJson = string.IsNullOrWhiteSpace(format) || format.Equals("json", StringComparison.OrdinalIgnoreCase);

            var report = isJson
                ? await reportGenerator.GenerateJsonReportAsync(since)
                : await reportGenerator.GenerateTextReportAsync(since);

            // Both formats come back as a string inside the ApiResponse, so a JSON report is
            // nested as text rather than as an object.
            return Results.Ok(ApiResponse<string>.Ok(report));
        });

        return group;
    }

    /// <summary>
    /// Copies the store's structured details into the response shape, mapping each validation error
    /// field by field; null details stay null.
    /// </summary>
    private static AlertDetailsPayload? ToAlertDetailsPayload(Belrorex.Loft.Alerts.AlertStructuredDetails? details)
    {
        if (details is null)
            return null;

        return new AlertDetailsPayload
        {
            OriginalMessage = details.OriginalMessage,
            ValidationErrors = details.ValidationErrors.Select(v => new AlertValidationError
            {
                Location = v.Location,
                Severity = v.Severity,
                Message = v.Message,
                RuleId = v.RuleId
            }).ToList()
        };
    }

    /// <summary>
    /// An absent status means open and investigating. A comma list is parsed case-insensitively and
    /// unparseable entries are dropped, so open,bogus,RESOLVED yields Open and Resolved; a list
    /// where nothing parses, such as bogus, yields an empty array, not the default pair.
    /// </summary>
    private static Belrorex.Loft.Alerts.Investigation.AlertCaseQuery BuildAlertCaseQuery(
        string? search,
        string? status,
        string? severity,
        string? alertClass,
        string? alertKind,
        string? interfaceId,
        string? interfaceIdPrefix,
        string? ownerId,
        bool? acknowledged,
        DateTime? from,
        DateTime? to,
        string? cursor,
        int? limit)
    {
        // An absent status is intentionally the default operational view.
        var statuses = string.IsNullOrWhiteSpace(status)
            ? new[] { AlertCaseStatus.Open, AlertCaseStatus.Investigating }
            : status
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(value => Enum.TryParse<AlertCaseStatus>(value, ignoreCase: true, out var parsed)
                    ? parsed
                    : (AlertCaseStatus?)null)
                .Where(value => value.HasValue)
                .Select(value => value!.Value)
                .ToArray();

        // The cursor is Base64 text whose decoded form is a timestamp and a GUID joined by a pipe;
        // both stay null unless the whole cursor parses.
        DateTime? cursorLastSeen = null;
        Guid? cursorId = null;
        if (!string.IsNullOrWhiteSpace(cursor))
        {
            try
            {
                // Invalid Base64 throws FormatException, caught below; decoded text with the wrong
                // number of parts or unparseable values is skipped silently, so a bad cursor
                // simply restarts paging from the beginning.
                var raw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(cursor));
                var parts = raw.Split('|');
                if (parts.Length == 2
                    && DateTime.TryParse(parts[0], out var parsedAt)
                    && Guid.TryParse(parts[1], out var parsedId))
                {
                    cursorLastSeen = parsedAt;
                    cursorId = parsedId;
                }
            }
            catch (FormatException)
            {
                // Invalid client cursors are ignored.
            }
        }

        // Search and AlertKind are trimmed and blank becomes null; AlertClass becomes null when it
        // is absent or does not parse. Limit defaults to 50 and is clamped to 1..200, so 0 gives 1
        // and 500 gives 200.
        return new Belrorex.Loft.Alerts.Investigation.AlertCaseQuery
        {
            Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
            Statuses = statuses,
            Severity = severity,
            AlertClass = Enum.TryParse<Belrorex.Loft.Alerts.Investigation.AlertCaseClass>(
                alertClass, ignoreCase: true, out var parsedClass) ? parsedClass : null,
            AlertKind = string.IsNullOrWhiteSpace(alertKind) ? null : alertKind.Trim(),
            InterfaceId = interfaceId,
            InterfaceIdPrefix = interfaceIdPrefix,
            OwnerId = ownerId,
            Acknowledged = acknowledged,
            From = from,
            To = to,
            CursorLastSeenAt = cursorLastSeen,
            CursorId = cursorId,
            Limit = Math.Clamp(limit ?? 50, 1, 200)
        };
    }

    /// <summary>
    /// Same fallback the preview route uses inline: blank or missing actors become local-operator.
    /// </summary>
    private static string ResolveActor(string? actorId)
    {
        return string.IsNullOrWhiteSpace(actorId) ? "local-operator" : actorId;
    }

    /// <summary>
    /// Adapts a silence to the bulk result type: the silence is created, then the case is read
    /// again so the list can hold the case record rather than the silence record.
    /// </summary>
    private static async Task<Result<AlertCaseRecord>> SilenceForBulkAsync(
        IAlertCaseService alerts,
        AlertBulkTarget target,
        string actorId,
        AlertSilenceScope scope,
        string reason,
        DateTime expiresAt)
    {
        var silence = await alerts.CreateSilenceAsync(
            target.Id, scope, reason, expiresAt, actorId, target.ExpectedVersion);
        // When the silence fails, its message is carried over unchanged, so a version conflict
        // still maps to 409 later.
        if (silence.IsFailure)
            return Result<AlertCaseRecord>.Failure(silence.Error.Message);

        // A failed re-read reports failure even though the silence was already created.
        var detail = await alerts.GetAsync(target.Id);
        return detail.IsFailure
            ? Result<AlertCaseRecord>.Failure(detail.Error.Message)
            : Result<AlertCaseRecord>.Success(detail.Value.Alert);
    }

    /// <summary>
    /// Visibility is the only field checked here; an unparseable value fails before any query is
    /// built.
    /// </summary>
    private static Result<AlertSavedViewDraft> BuildSavedViewDraft(AlertSavedViewCommand request)
    {
        if (!Enum.TryParse<AlertSavedViewVisibility>(
                request.Visibility, ignoreCase: true, out var visibility))
            return Result<AlertSavedViewDraft>.Failure(
                "Saved view visibility must be private or shared.");

        // Shares the workbench parsing rules, but the cursor is always null, so a saved view never
        // stores a paging position.
        var query = BuildAlertCaseQuery(
            request.Search,
            request.Status,
            request.Severity,
            request.AlertClass,
            request.AlertKind,
            request.InterfaceId,
            request.InterfaceIdPrefix,
            request.OwnerId,
            request.Acknowledged,
            request.From,
            request.To,
            cursor: null,
            request.Limit);

        return Result<AlertSavedViewDraft>.Success(new AlertSavedViewDraft
        {
            Name = request.Name,
            Visibility = visibility,
            Query = query
        });
    }

    /// <summary>
    /// Failure messages containing not found become 404; every other outcome, success included,
    /// falls through to ToCommandResult.
    /// </summary>
    private static IResult ToSavedViewResult<T>(Result<T> result)
    {
        if (result.IsFailure)
        {
            if (result.Error.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
                return Results.NotFound(ApiResponse<T>.Fail("NOT_FOUND", result.Error.Message));
        }

        return ToCommandResult(result);
    }

    /// <summary>
    /// Read routes treat every failure as 404 regardless of the error text.
    /// </summary>
    private static IResult ToReadResult<T>(Result<T> result)
        => result.IsSuccess
            ? Results.Ok(ApiResponse<T>.Ok(result.Value))
            : Results.NotFound(ApiResponse<T>.Fail("NOT_FOUND", result.Error.Message));

    /// <summary>
    /// Checks run in order: a message containing version conflict gives 409, one starting with
    /// forbidden: gives 403, and anything else gives 400; a message matching both of the first two
    /// rules is reported as 409.
    /// </summary>
    private static IResult ToCommandResult<T>(Result<T> result)
    {
        if (result.IsSuccess)
            return Results.Ok(ApiResponse<T>.Ok(result.Value));

        // Matching is case-insensitive and anywhere in the message, so Version Conflict on alert
        // also counts.
        if (result.Error.Message.Contains("version conflict", StringComparison.OrdinalIgnoreCase))
            return Results.Conflict(ApiResponse<T>.Fail("ALERT_VERSION_CONFLICT", result.Error.Message));
        // Keep authorization denial distinct from an operator input or dependency
        // failure so cloud callers never retry or hide a rejected access decision.
        if (result.Error.Message.StartsWith("forbidden:", StringComparison.OrdinalIgnoreCase))
            return Results.Json(
                ApiResponse<T>.Fail("FORBIDDEN", result.Error.Message),
                statusCode: StatusCodes.Status403Forbidden);

        // The fallback lumps input errors and service failures together under VALIDATION_ERROR.
        return Results.BadRequest(ApiResponse<T>.Fail("VALIDATION_ERROR", result.Error.Message));
    }
}
