using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// SQLite alert-case store. Each case, occurrence, activity entry, note and silence is kept as one
/// JSON document beside the columns the inbox filters and sorts on. Occurrences that share a
/// fingerprint with an unresolved case join that case; a source key seen before is not stored
/// twice. Every change to a case checks the version the actor last read and bumps it.
/// </summary>
public sealed class SqliteAlertCaseRepository : IAlertCaseRepository
{
    const string Redacted = "[REDACTED]";
    const string SystemActor = "loft";
    static readonly HashSet<string> IdentitySegments = ["PID", "PD1", "NK1", "GT1", "IN1", "IN2", "MRG"];
    readonly string _connectionString;
    readonly ILogger<SqliteAlertCaseRepository> _logger;
    readonly SemaphoreSlim _initializeLock = new(1, 1);
    readonly SemaphoreSlim _writeLock = new(1, 1);
    readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    readonly AlertEvidenceHighlighter _highlighter = new();
    bool _initialized;

    const string SchemaSql = """
CREATE TABLE IF NOT EXISTS loft_alert_cases(
 id TEXT PRIMARY KEY, fingerprint_key TEXT NOT NULL, workspace_id TEXT, interface_id TEXT NOT NULL,
 interface_name TEXT NOT NULL, title TEXT NOT NULL, alert_class TEXT NOT NULL, alert_kind TEXT,
 effective_severity TEXT NOT NULL, rule_id TEXT, status TEXT NOT NULL, acknowledged INTEGER NOT NULL,
 assignee_id TEXT, last_seen_at TEXT NOT NULL, version INTEGER NOT NULL, payload_json TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS idx_loft_alert_cases_fingerprint ON loft_alert_cases(fingerprint_key,status);
CREATE INDEX IF NOT EXISTS idx_loft_alert_cases_last_seen ON loft_alert_cases(last_seen_at,id);
CREATE TABLE IF NOT EXISTS loft_alert_occurrences(
 id TEXT PRIMARY KEY, alert_id TEXT NOT NULL, source_key TEXT NOT NULL UNIQUE, observed_at TEXT NOT NULL,
 evidence_format TEXT NOT NULL, evidence_content TEXT, payload_json TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS idx_loft_alert_occurrences_alert ON loft_alert_occurrences(alert_id,observed_at);
CREATE TABLE IF NOT EXISTS loft_alert_activity(
 id TEXT PRIMARY KEY, alert_id TEXT NOT NULL, occurred_at TEXT NOT NULL, payload_json TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS idx_loft_alert_activity_alert ON loft_alert_activity(alert_id,occurred_at);
CREATE TABLE IF NOT EXISTS loft_alert_notes(
 id TEXT PRIMARY KEY, alert_id TEXT NOT NULL, created_at TEXT NOT NULL, payload_json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS loft_alert_silences(
 id TEXT PRIMARY KEY, alert_id TEXT NOT NULL, scope TEXT NOT NULL, fingerprint_key TEXT NOT NULL,
 interface_id TEXT NOT NULL, rule_id TEXT, expires_at TEXT NOT NULL, payload_json TEXT NOT NULL);
""";

    public SqliteAlertCaseRepository(string connectionString, ILogger<SqliteAlertCaseRepository> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    public Task<Result<AlertCaseRecord>> IngestAsync(AlertOccurrenceCandidate candidate, CancellationToken cancellationToken = default) =>
        WriteAsync("ingest alert occurrence", async (connection, transaction) =>
        {
            var seen = await ScalarAsync(connection, transaction,
                "SELECT alert_id FROM loft_alert_occurrences WHERE source_key=@key", ("@key", candidate.SourceKey));
            if (seen is string seenAlert)
                return Result<AlertCaseRecord>.Success((await LoadCaseAsync(connection, transaction, Guid.Parse(seenAlert)))!);

            var observedAt = candidate.ObservedAt.ToUniversalTime();
            var occurrenceId = Guid.NewGuid();
            var open = await ReadCaseAsync(connection, transaction, """
SELECT payload_json FROM loft_alert_cases
WHERE fingerprint_key=@fingerprint AND IFNULL(workspace_id,'')=@workspace AND status<>@resolved
ORDER BY last_seen_at DESC LIMIT 1
""", ("@fingerprint", candidate.FingerprintKey), ("@workspace", candidate.WorkspaceId ?? ""), ("@resolved", nameof(AlertCaseStatus.Resolved)));

            AlertCaseRecord record;
            if (open is not null)
            {
                var latest = observedAt >= open.LastSeenAt;
                record = open with
                {
                    FirstSeenAt = observedAt < open.FirstSeenAt ? observedAt : open.FirstSeenAt,
                    LastSeenAt = latest ? observedAt : open.LastSeenAt,
                    OccurrenceCount = open.OccurrenceCount + 1,
                    LatestOccurrenceId = latest ? occurrenceId : open.LatestOccurrenceId,
                    LatestDeliveryState = latest ? candidate.DeliveryState : open.LatestDeliveryState,
                    Version = open.Version + 1
                };
            }
            else
            {
                // A fingerprint whose earlier case was resolved opens a new case linked to it.
                var previous = await ScalarAsync(connection, transaction, """
SELECT id FROM loft_alert_cases WHERE fingerprint_key=@fingerprint AND IFNULL(workspace_id,'')=@workspace
ORDER BY last_seen_at DESC LIMIT 1
""", ("@fingerprint", candidate.FingerprintKey), ("@workspace", candidate.WorkspaceId ?? ""));
                record = new AlertCaseRecord
                {
                    Id = Guid.NewGuid(), FingerprintKey = candidate.FingerprintKey,
                    OrganizationId = candidate.OrganizationId, WorkspaceId = candidate.WorkspaceId,
                    InterfaceId = candidate.InterfaceId, InterfaceName = candidate.InterfaceName,
                    FacilityName = candidate.FacilityName, ChannelName = candidate.ChannelName,
                    AlertClass = candidate.AlertClass, AlertKind = candidate.AlertKind,
                    SourceSeverity = candidate.SourceSeverity, EffectiveSeverity = candidate.EffectiveSeverity,
                    SeverityPolicyId = candidate.SeverityPolicyId, SeverityPolicyVersion = candidate.SeverityPolicyVersion,
                    Title = candidate.Title, Status = AlertCaseStatus.Open,
                    FirstSeenAt = observedAt, LastSeenAt = observedAt, OccurrenceCount = 1,
                    LatestOccurrenceId = occurrenceId, LatestDeliveryState = candidate.DeliveryState,
                    Standard = candidate.Standard, StandardVersion = candidate.StandardVersion,
                    MessageType = candidate.MessageType, Transport = candidate.Transport,
                    PreviousAlertId = previous is string previousId ? Guid.Parse(previousId) : null,
                    Version = 1
                };
                await AddActivityAsync(connection, transaction, record.Id, "opened", SystemActor,
                    new Dictionary<string, string> { ["occurrenceId"] = occurrenceId.ToString() });
            }

            var occurrence = new AlertOccurrenceRecord
            {
                Id = occurrenceId, AlertId = record.Id, SourceKey = candidate.SourceKey, ObservedAt = observedAt,
                DataClassification = candidate.DataClassification, MessageControlId = candidate.MessageControlId,
                CorrelationId = candidate.CorrelationId, MessageType = candidate.MessageType,
                DeliveryState = candidate.DeliveryState, AcknowledgementState = candidate.AcknowledgementState,
                AcknowledgementCode = candidate.AcknowledgementCode, Findings = candidate.Findings
            };
            await ExecuteAsync(connection, transaction, """
INSERT INTO loft_alert_occurrences(id,alert_id,source_key,observed_at,evidence_format,evidence_content,payload_json)
VALUES(@id,@alert,@key,@observed,@format,@content,@payload)
""", ("@id", occurrenceId.ToString()), ("@alert", record.Id.ToString()), ("@key", candidate.SourceKey),
                ("@observed", observedAt.ToString("O")), ("@format", candidate.EvidenceFormat),
                ("@content", candidate.EvidenceContent), ("@payload", JsonSerializer.Serialize(occurrence, _json)));
            await SaveCaseAsync(connection, transaction, record, candidate.Findings.FirstOrDefault()?.Rule.Id);
            return Result<AlertCaseRecord>.Success(record);
        }, cancellationToken);

    public async Task<Result<AlertCasePage>> QueryAsync(AlertCaseQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection = await OpenAsync(cancellationToken);
            var where = new List<string>();
            var parameters = new List<(string, object?)>();
            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                where.Add("(title LIKE @search OR interface_name LIKE @search OR interface_id LIKE @search)");
                parameters.Add(("@search", "%" + query.Search + "%"));
            }
            if (query.Statuses.Count > 0)
            {
                var names = query.Statuses.Select((status, index) => ("@status" + index, (object?)status.ToString())).ToList();
                where.Add($"status IN ({string.Join(',', names.Select(name => name.Item1))})");
                parameters.AddRange(names);
            }
            if (!string.IsNullOrWhiteSpace(query.Severity)) { where.Add("lower(effective_severity)=lower(@severity)"); parameters.Add(("@severity", query.Severity)); }
            if (query.AlertClass is { } alertClass) { where.Add("alert_class=@class"); parameters.Add(("@class", alertClass.ToString())); }
            if (!string.IsNullOrWhiteSpace(query.AlertKind)) { where.Add("alert_kind=@kind"); parameters.Add(("@kind", query.AlertKind)); }
            if (!string.IsNullOrWhiteSpace(query.InterfaceId)) { where.Add("interface_id=@interface"); parameters.Add(("@interface", query.InterfaceId)); }
            if (!string.IsNullOrWhiteSpace(query.InterfaceIdPrefix)) { where.Add("substr(interface_id,1,length(@prefix))=@prefix"); parameters.Add(("@prefix", query.InterfaceIdPrefix)); }
            if (!string.IsNullOrWhiteSpace(query.OwnerId)) { where.Add("assignee_id=@owner"); parameters.Add(("@owner", query.OwnerId)); }
            if (query.Acknowledged is { } acknowledged) { where.Add("acknowledged=@acknowledged"); parameters.Add(("@acknowledged", acknowledged ? 1 : 0)); }
            if (query.From is { } from) { where.Add("last_seen_at>=@from"); parameters.Add(("@from", Utc(from))); }
            if (query.To is { } to) { where.Add("last_seen_at<=@to"); parameters.Add(("@to", Utc(to))); }
            var filter = where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where);

            var total = Convert.ToInt32(await ScalarAsync(connection, null, "SELECT COUNT(*) FROM loft_alert_cases" + filter, parameters.ToArray()));

            var pageWhere = new List<string>(where);
            var pageParameters = new List<(string, object?)>(parameters);
            if (query.CursorLastSeenAt is { } cursorAt && query.CursorId is { } cursorId)
            {
                pageWhere.Add("(last_seen_at<@cursorAt OR (last_seen_at=@cursorAt AND id<@cursorId))");
                pageParameters.Add(("@cursorAt", Utc(cursorAt)));
                pageParameters.Add(("@cursorId", cursorId.ToString()));
            }
            pageParameters.Add(("@limit", query.Limit + 1));
            var pageFilter = pageWhere.Count == 0 ? "" : " WHERE " + string.Join(" AND ", pageWhere);
            var items = await ReadCasesAsync(connection, null,
                "SELECT payload_json FROM loft_alert_cases" + pageFilter + " ORDER BY last_seen_at DESC, id DESC LIMIT @limit",
                pageParameters.ToArray());

            string? next = null;
            if (items.Count > query.Limit)
            {
                items.RemoveAt(items.Count - 1);
                var last = items[^1];
                next = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{last.LastSeenAt:O}|{last.Id}"));
            }
            return Result<AlertCasePage>.Success(new AlertCasePage { Items = items, Total = total, NextCursor = next });
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to query Loft alert cases");
            return Result<AlertCasePage>.Failure("Alert case query failed: " + exception.Message);
        }
    }

    public Task<Result<AlertCaseDetail>> GetAsync(Guid alertId, CancellationToken cancellationToken = default) =>
        ReadAsync("read alert case", async connection =>
        {
            var record = await LoadCaseAsync(connection, null, alertId);
            if (record is null) return Result<AlertCaseDetail>.Failure(NotFound(alertId));
            var occurrence = await ReadOccurrenceAsync(connection, record.LatestOccurrenceId);
            if (occurrence is null) return Result<AlertCaseDetail>.Failure($"Alert {alertId} has no stored occurrence.");
            return Result<AlertCaseDetail>.Success(new AlertCaseDetail { Alert = record, LatestOccurrence = occurrence.Value.Record, Findings = occurrence.Value.Record.Findings });
        }, cancellationToken);

    public Task<Result<IReadOnlyList<AlertOccurrenceRecord>>> GetOccurrencesAsync(Guid alertId, CancellationToken cancellationToken = default) =>
        ReadAsync("read alert occurrences", async connection =>
        {
            if (await LoadCaseAsync(connection, null, alertId) is null) return Result<IReadOnlyList<AlertOccurrenceRecord>>.Failure(NotFound(alertId));
            var rows = await ReadPayloadsAsync<AlertOccurrenceRecord>(connection,
                "SELECT payload_json FROM loft_alert_occurrences WHERE alert_id=@alert ORDER BY observed_at DESC", ("@alert", alertId.ToString()));
            return Result<IReadOnlyList<AlertOccurrenceRecord>>.Success(rows);
        }, cancellationToken);

    public Task<Result<IReadOnlyList<AlertActivityRecord>>> GetActivityAsync(Guid alertId, CancellationToken cancellationToken = default) =>
        ReadAsync("read alert activity", async connection =>
        {
            if (await LoadCaseAsync(connection, null, alertId) is null) return Result<IReadOnlyList<AlertActivityRecord>>.Failure(NotFound(alertId));
            var rows = await ReadPayloadsAsync<AlertActivityRecord>(connection,
                "SELECT payload_json FROM loft_alert_activity WHERE alert_id=@alert ORDER BY occurred_at ASC", ("@alert", alertId.ToString()));
            return Result<IReadOnlyList<AlertActivityRecord>>.Success(rows);
        }, cancellationToken);

    /// <summary>
    /// The body is kept on this device as received. Unless the caller reveals it, a body classed as
    /// PHI or of unknown class comes back masked: identity segments of HL7 v2 have their fields
    /// replaced, other formats are withheld whole. A reveal is written to the case's activity.
    /// </summary>
    public async Task<Result<AlertEvidenceRecord>> GetEvidenceAsync(Guid occurrenceId, bool reveal, string actorId, CancellationToken cancellationToken = default)
    {
        var stored = await ReadAsync("read alert evidence", async connection =>
        {
            var occurrence = await ReadOccurrenceAsync(connection, occurrenceId);
            return occurrence is null
                ? Result<(AlertOccurrenceRecord, string, string?)>.Failure($"Alert occurrence {occurrenceId} was not found.")
                : Result<(AlertOccurrenceRecord, string, string?)>.Success(occurrence.Value);
        }, cancellationToken);
        if (stored.IsFailure) return Result<AlertEvidenceRecord>.Failure(stored.Error);
        var (record, format, content) = stored.Value;

        if (reveal)
        {
            var logged = await WriteAsync("record evidence reveal", async (connection, transaction) =>
            {
                await AddActivityAsync(connection, transaction, record.AlertId, "evidence_revealed", actorId,
                    new Dictionary<string, string> { ["occurrenceId"] = occurrenceId.ToString() });
                return Result<bool>.Success(true);
            }, cancellationToken);
            if (logged.IsFailure) return Result<AlertEvidenceRecord>.Failure(logged.Error);
        }

        var body = content ?? "";
        var mask = !reveal && body.Length > 0 && record.DataClassification is AlertDataClassification.Phi or AlertDataClassification.Unknown;
        if (mask) body = Mask(body, format);
        return Result<AlertEvidenceRecord>.Success(new AlertEvidenceRecord
        {
            OccurrenceId = occurrenceId, Format = format, DataClassification = record.DataClassification,
            IsMasked = mask, Content = body, Findings = record.Findings,
            Highlights = _highlighter.Highlight(body, format, record.Findings)
        });
    }

    public Task<Result<AlertCaseRecord>> AcknowledgeAsync(Guid alertId, string actorId, long expectedVersion, CancellationToken cancellationToken = default) =>
        MutateAsync(alertId, expectedVersion, "acknowledged", actorId,
            record => record with { AcknowledgedAt = DateTime.UtcNow, AcknowledgedBy = actorId }, cancellationToken);

    public Task<Result<AlertCaseRecord>> AssignAsync(Guid alertId, AlertAssignee? assignee, string actorId, long expectedVersion, CancellationToken cancellationToken = default) =>
        MutateAsync(alertId, expectedVersion, assignee is null ? "unassigned" : "assigned", actorId,
            record => record with { Assignee = assignee }, cancellationToken,
            assignee is null ? null : new Dictionary<string, string> { ["userId"] = assignee.UserId });

    public Task<Result<AlertCaseRecord>> SetStatusAsync(Guid alertId, AlertCaseStatus status, string actorId, long expectedVersion, CancellationToken cancellationToken = default) =>
        MutateAsync(alertId, expectedVersion, "status_changed", actorId,
            record => status == AlertCaseStatus.Resolved
                ? record with { Status = status, ResolvedAt = DateTime.UtcNow, ResolvedBy = actorId }
                : record with { Status = status, ResolvedAt = null, ResolvedBy = null, ResolutionCode = null, ResolutionNote = null },
            cancellationToken, new Dictionary<string, string> { ["status"] = status.ToString() });

    public Task<Result<AlertCaseRecord>> ResolveAsync(Guid alertId, AlertResolutionCode resolutionCode, string note, string actorId, long expectedVersion, CancellationToken cancellationToken = default) =>
        MutateAsync(alertId, expectedVersion, "resolved", actorId,
            record => record with { Status = AlertCaseStatus.Resolved, ResolutionCode = resolutionCode, ResolutionNote = note, ResolvedAt = DateTime.UtcNow, ResolvedBy = actorId },
            cancellationToken, new Dictionary<string, string> { ["resolutionCode"] = resolutionCode.ToString() });

    public async Task<Result<AlertNoteRecord>> AddNoteAsync(Guid alertId, string body, string actorId, long expectedVersion, CancellationToken cancellationToken = default)
    {
        var note = new AlertNoteRecord { Id = Guid.NewGuid(), AlertId = alertId, ActorId = actorId, Body = body, CreatedAt = DateTime.UtcNow };
        var saved = await MutateAsync(alertId, expectedVersion, "note_added", actorId, record => record, cancellationToken,
            new Dictionary<string, string> { ["noteId"] = note.Id.ToString() },
            (connection, transaction, _) => ExecuteAsync(connection, transaction,
                "INSERT INTO loft_alert_notes(id,alert_id,created_at,payload_json) VALUES(@id,@alert,@created,@payload)",
                ("@id", note.Id.ToString()), ("@alert", alertId.ToString()), ("@created", note.CreatedAt.ToString("O")),
                ("@payload", JsonSerializer.Serialize(note, _json))));
        return saved.IsFailure ? Result<AlertNoteRecord>.Failure(saved.Error) : Result<AlertNoteRecord>.Success(note);
    }

    public Task<Result<AlertSilencePreview>> PreviewSilenceAsync(Guid alertId, AlertSilenceScope scope, CancellationToken cancellationToken = default) =>
        ReadAsync("preview alert silence", async connection =>
        {
            var record = await LoadCaseAsync(connection, null, alertId);
            if (record is null) return Result<AlertSilencePreview>.Failure(NotFound(alertId));
            var ruleId = await ScalarAsync(connection, null, "SELECT rule_id FROM loft_alert_cases WHERE id=@id", ("@id", alertId.ToString())) as string;
            var (filter, value) = ScopeFilter(scope, record, ruleId);
            var matched = await ReadCasesAsync(connection, null,
                $"SELECT payload_json FROM loft_alert_cases WHERE status<>@resolved AND {filter} ORDER BY last_seen_at DESC, id DESC",
                ("@resolved", nameof(AlertCaseStatus.Resolved)), ("@value", value));
            return Result<AlertSilencePreview>.Success(new AlertSilencePreview
            {
                AlertId = alertId, Scope = scope, InterfaceId = record.InterfaceId, FingerprintKey = record.FingerprintKey, RuleId = ruleId,
                MatchedActiveAlerts = matched.Count,
                Sample = matched.Take(5).Select(match => new AlertSilencePreviewItem
                {
                    AlertId = match.Id, Title = match.Title, EffectiveSeverity = match.EffectiveSeverity, OccurrenceCount = match.OccurrenceCount
                }).ToList()
            });
        }, cancellationToken);

    public async Task<Result<AlertSilenceRecord>> CreateSilenceAsync(Guid alertId, AlertSilenceScope scope, string reason, DateTime expiresAt, string actorId, long expectedVersion, CancellationToken cancellationToken = default)
    {
        if (expiresAt.ToUniversalTime() <= DateTime.UtcNow) return Result<AlertSilenceRecord>.Failure("A silence must expire in the future.");
        AlertSilenceRecord? silence = null;
        var saved = await MutateAsync(alertId, expectedVersion, "silenced", actorId, record => record, cancellationToken,
            new Dictionary<string, string> { ["scope"] = scope.ToString(), ["expiresAt"] = expiresAt.ToUniversalTime().ToString("O") },
            async (connection, transaction, record) =>
            {
                var ruleId = await ScalarAsync(connection, transaction, "SELECT rule_id FROM loft_alert_cases WHERE id=@id", ("@id", alertId.ToString())) as string;
                silence = new AlertSilenceRecord
                {
                    Id = Guid.NewGuid(), AlertId = alertId, Scope = scope, FingerprintKey = record.FingerprintKey,
                    InterfaceId = record.InterfaceId, RuleId = ruleId, Reason = reason, ExpiresAt = expiresAt.ToUniversalTime(),
                    CreatedBy = actorId, CreatedAt = DateTime.UtcNow
                };
                await ExecuteAsync(connection, transaction, """
INSERT INTO loft_alert_silences(id,alert_id,scope,fingerprint_key,interface_id,rule_id,expires_at,payload_json)
VALUES(@id,@alert,@scope,@fingerprint,@interface,@rule,@expires,@payload)
""", ("@id", silence.Id.ToString()), ("@alert", alertId.ToString()), ("@scope", scope.ToString()),
                    ("@fingerprint", silence.FingerprintKey), ("@interface", silence.InterfaceId), ("@rule", ruleId),
                    ("@expires", silence.ExpiresAt.ToString("O")), ("@payload", JsonSerializer.Serialize(silence, _json)));
            });
        return saved.IsFailure ? Result<AlertSilenceRecord>.Failure(saved.Error) : Result<AlertSilenceRecord>.Success(silence!);
    }

    /// <summary>
    /// Loads the case, refuses a stale <paramref name="expectedVersion"/>, applies the change, bumps
    /// the version and writes one activity entry, all in one transaction.
    /// </summary>
    Task<Result<AlertCaseRecord>> MutateAsync(
        Guid alertId, long expectedVersion, string activityKind, string actorId,
        Func<AlertCaseRecord, AlertCaseRecord> change, CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? metadata = null,
        Func<SqliteConnection, SqliteTransaction, AlertCaseRecord, Task>? alongside = null) =>
        WriteAsync(activityKind, async (connection, transaction) =>
        {
            var current = await LoadCaseAsync(connection, transaction, alertId);
            if (current is null) return Result<AlertCaseRecord>.Failure(NotFound(alertId));
            if (current.Version != expectedVersion)
                return Result<AlertCaseRecord>.Failure($"Alert {alertId} version conflict: it was changed by someone else (version {current.Version}, expected {expectedVersion}). Reload and try again.");
            var updated = change(current) with { Version = current.Version + 1 };
            if (alongside is not null) await alongside(connection, transaction, updated);
            var ruleId = await ScalarAsync(connection, transaction, "SELECT rule_id FROM loft_alert_cases WHERE id=@id", ("@id", alertId.ToString())) as string;
            await SaveCaseAsync(connection, transaction, updated, ruleId);
            await AddActivityAsync(connection, transaction, alertId, activityKind, actorId, metadata ?? new Dictionary<string, string>());
            return Result<AlertCaseRecord>.Success(updated);
        }, cancellationToken);

    static (string Filter, string? Value) ScopeFilter(AlertSilenceScope scope, AlertCaseRecord record, string? ruleId) => scope switch
    {
        AlertSilenceScope.Interface => ("interface_id=@value", record.InterfaceId),
        AlertSilenceScope.Rule => ("rule_id=@value", ruleId),
        _ => ("fingerprint_key=@value", record.FingerprintKey)
    };

    /// <summary>
    /// HL7 v2 bodies keep their structure with each field of the identity segments replaced;
    /// any other body is withheld whole.
    /// </summary>
    static string Mask(string content, string format)
    {
        if (!content.StartsWith("MSH", StringComparison.Ordinal) && format != "hl7-v2") return Redacted;
        var lines = content.Split('\r');
        for (var i = 0; i < lines.Length; i++)
        {
            var segments = lines[i].Split('\n');
            for (var j = 0; j < segments.Length; j++)
            {
                var fields = segments[j].Split('|');
                if (!IdentitySegments.Contains(fields[0])) continue;
                for (var f = 1; f < fields.Length; f++)
                    if (fields[f].Length > 0) fields[f] = Redacted;
                segments[j] = string.Join('|', fields);
            }
            lines[i] = string.Join('\n', segments);
        }
        return string.Join('\r', lines);
    }

    async Task SaveCaseAsync(SqliteConnection connection, SqliteTransaction transaction, AlertCaseRecord record, string? ruleId) =>
        await ExecuteAsync(connection, transaction, """
INSERT INTO loft_alert_cases(id,fingerprint_key,workspace_id,interface_id,interface_name,title,alert_class,alert_kind,
 effective_severity,rule_id,status,acknowledged,assignee_id,last_seen_at,version,payload_json)
VALUES(@id,@fingerprint,@workspace,@interface,@interfaceName,@title,@class,@kind,@severity,@rule,@status,@acknowledged,
 @assignee,@lastSeen,@version,@payload)
ON CONFLICT(id) DO UPDATE SET status=excluded.status, acknowledged=excluded.acknowledged, assignee_id=excluded.assignee_id,
 last_seen_at=excluded.last_seen_at, version=excluded.version, payload_json=excluded.payload_json
""", ("@id", record.Id.ToString()), ("@fingerprint", record.FingerprintKey), ("@workspace", record.WorkspaceId),
            ("@interface", record.InterfaceId), ("@interfaceName", record.InterfaceName), ("@title", record.Title),
            ("@class", record.AlertClass.ToString()), ("@kind", record.AlertKind), ("@severity", record.EffectiveSeverity),
            ("@rule", ruleId), ("@status", record.Status.ToString()), ("@acknowledged", record.AcknowledgedAt is null ? 0 : 1),
            ("@assignee", record.Assignee?.UserId), ("@lastSeen", record.LastSeenAt.ToString("O")), ("@version", record.Version),
            ("@payload", JsonSerializer.Serialize(record, _json)));

    async Task AddActivityAsync(SqliteConnection connection, SqliteTransaction transaction, Guid alertId, string kind, string actorId, IReadOnlyDictionary<string, string> metadata)
    {
        var activity = new AlertActivityRecord { Id = Guid.NewGuid(), AlertId = alertId, Kind = kind, ActorId = actorId, OccurredAt = DateTime.UtcNow, Metadata = metadata };
        await ExecuteAsync(connection, transaction,
            "INSERT INTO loft_alert_activity(id,alert_id,occurred_at,payload_json) VALUES(@id,@alert,@occurred,@payload)",
            ("@id", activity.Id.ToString()), ("@alert", alertId.ToString()), ("@occurred", activity.OccurredAt.ToString("O")),
            ("@payload", JsonSerializer.Serialize(activity, _json)));
    }

    async Task<AlertCaseRecord?> LoadCaseAsync(SqliteConnection connection, SqliteTransaction? transaction, Guid alertId) =>
        await ReadCaseAsync(connection, transaction, "SELECT payload_json FROM loft_alert_cases WHERE id=@id", ("@id", alertId.ToString()));

    async Task<AlertCaseRecord?> ReadCaseAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string, object?)[] parameters) =>
        (await ReadCasesAsync(connection, transaction, sql, parameters)).FirstOrDefault();

    async Task<List<AlertCaseRecord>> ReadCasesAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string, object?)[] parameters)
    {
        await using var command = Command(connection, transaction, sql, parameters);
        var items = new List<AlertCaseRecord>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(Deserialize<AlertCaseRecord>(reader.GetString(0)));
        return items;
    }

    async Task<List<T>> ReadPayloadsAsync<T>(SqliteConnection connection, string sql, params (string, object?)[] parameters)
    {
        await using var command = Command(connection, null, sql, parameters);
        var items = new List<T>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) items.Add(Deserialize<T>(reader.GetString(0)));
        return items;
    }

    async Task<(AlertOccurrenceRecord Record, string Format, string? Content)?> ReadOccurrenceAsync(SqliteConnection connection, Guid occurrenceId)
    {
        await using var command = Command(connection, null,
            "SELECT payload_json, evidence_format, evidence_content FROM loft_alert_occurrences WHERE id=@id", ("@id", occurrenceId.ToString()));
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return (Deserialize<AlertOccurrenceRecord>(reader.GetString(0)), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2));
    }

    static async Task<object?> ScalarAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string, object?)[] parameters)
    {
        await using var command = Command(connection, transaction, sql, parameters);
        var value = await command.ExecuteScalarAsync();
        return value is DBNull ? null : value;
    }

    static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string, object?)[] parameters)
    {
        await using var command = Command(connection, transaction, sql, parameters);
        await command.ExecuteNonQueryAsync();
    }

    static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    async Task<Result<T>> ReadAsync<T>(string operation, Func<SqliteConnection, Task<Result<T>>> read, CancellationToken cancellationToken)
    {
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection = await OpenAsync(cancellationToken);
            return await read(connection);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to {Operation}", operation);
            return Result<T>.Failure($"Failed to {operation}: {exception.Message}");
        }
    }

    /// <summary>
    /// Writes are serialized in this process and run in one transaction; a failed Result rolls the
    /// transaction back like an exception does.
    /// </summary>
    async Task<Result<T>> WriteAsync<T>(string operation, Func<SqliteConnection, SqliteTransaction, Task<Result<T>>> write, CancellationToken cancellationToken)
    {
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await _writeLock.WaitAsync(cancellationToken);
            try
            {
                await using var connection = await OpenAsync(cancellationToken);
                await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
                var result = await write(connection, transaction);
                if (result.IsSuccess) await transaction.CommitAsync(cancellationToken);
                else await transaction.RollbackAsync(cancellationToken);
                return result;
            }
            finally { _writeLock.Release(); }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to {Operation}", operation);
            return Result<T>.Failure($"Failed to {operation}: {exception.Message}");
        }
    }

    static string NotFound(Guid alertId) => $"Alert {alertId} was not found.";

    static string Utc(DateTime value) => (value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime()).ToString("O");

    T Deserialize<T>(string value) =>
        JsonSerializer.Deserialize<T>(value, _json) ?? throw new InvalidOperationException($"Stored {typeof(T).Name} payload is invalid.");

    async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        await _initializeLock.WaitAsync(cancellationToken);
        try
        {
            if (_initialized) return;
            await using var connection = await OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = SchemaSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
            _initialized = true;
        }
        finally { _initializeLock.Release(); }
    }

    async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA busy_timeout=5000;";
        await pragma.ExecuteNonQueryAsync(cancellationToken);
        return connection;
    }
}
