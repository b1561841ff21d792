/*
 * Persistence contract for alert cases. It turns occurrence candidates into case records and
 * serves paged queries, case detail, occurrences, activity and evidence. It also changes a case by
 * acknowledgement, assignment, status, notes, silences and resolution. Every call returns a
 * Result, and every change to a case takes the acting id and an expectedVersion from the caller.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Alerts.Investigation;

public interface IAlertCaseRepository
{
    Task<Result<AlertCaseRecord>> IngestAsync(AlertOccurrenceCandidate candidate, CancellationToken cancellationToken = default);
    Task<Result<AlertCasePage>> QueryAsync(AlertCaseQuery query, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseDetail>> GetAsync(Guid alertId, CancellationToken cancellationToken = default);
    Task<Result<IReadOnlyList<AlertOccurrenceRecord>>> GetOccurrencesAsync(Guid alertId, CancellationToken cancellationToken = default);
    Task<Result<IReadOnlyList<AlertActivityRecord>>> GetActivityAsync(Guid alertId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Evidence is looked up by occurrence id rather than alert id, and the actor id is passed
    /// whether or not reveal is set.
    /// </summary>
    Task<Result<AlertEvidenceRecord>> GetEvidenceAsync(Guid occurrenceId, bool reveal, string actorId, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseRecord>> AcknowledgeAsync(Guid alertId, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseRecord>> AssignAsync(Guid alertId, AlertAssignee? assignee, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseRecord>> SetStatusAsync(Guid alertId, AlertCaseStatus status, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    Task<Result<AlertNoteRecord>> AddNoteAsync(Guid alertId, string body, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike CreateSilenceAsync, the preview takes no actor id, expected version, reason or
    /// expiry.
    /// </summary>
    Task<Result<AlertSilencePreview>> PreviewSilenceAsync(Guid alertId, AlertSilenceScope scope, CancellationToken cancellationToken = default);
    /// <summary>
    /// expiresAt is a DateTime with no offset, so whether it is UTC or local depends on the Kind
    /// the caller sets.
    /// </summary>
    Task<Result<AlertSilenceRecord>> CreateSilenceAsync(Guid alertId, AlertSilenceScope scope, string reason, DateTime expiresAt, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseRecord>> ResolveAsync(Guid alertId, AlertResolutionCode resolutionCode, string note, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
}
