/*
 * Service contract for alert cases that follows IAlertCaseRepository method for method. It also
 * extends IAlertHistorySink, so the alerting path can record fanned-out alerts through it. It
 * differs from the repository in three places. Ingest takes a LoftAlert rather than an occurrence
 * candidate. The silence preview also takes an actor id. AuthorizeBulkAsync takes one alert id and
 * one actor id.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Alerts.Investigation;

public interface IAlertCaseService : IAlertHistorySink
{
    /// <summary>
    /// The input type differs from the repository's IngestAsync, which takes an
    /// AlertOccurrenceCandidate; both return an AlertCaseRecord result.
    /// </summary>
    Task<Result<AlertCaseRecord>> IngestAsync(LoftAlert alert, CancellationToken cancellationToken = default);
    Task<Result<AlertCasePage>> QueryAsync(AlertCaseQuery query, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseDetail>> GetAsync(Guid alertId, CancellationToken cancellationToken = default);
    Task<Result<IReadOnlyList<AlertOccurrenceRecord>>> GetOccurrencesAsync(Guid alertId, CancellationToken cancellationToken = default);
    Task<Result<IReadOnlyList<AlertActivityRecord>>> GetActivityAsync(Guid alertId, CancellationToken cancellationToken = default);
    Task<Result<AlertEvidenceRecord>> GetEvidenceAsync(Guid occurrenceId, bool reveal, string actorId, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseRecord>> AcknowledgeAsync(Guid alertId, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseRecord>> AssignAsync(Guid alertId, AlertAssignee? assignee, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseRecord>> SetStatusAsync(Guid alertId, AlertCaseStatus status, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    Task<Result<AlertNoteRecord>> AddNoteAsync(Guid alertId, string body, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an actorId that the repository's PreviewSilenceAsync does not accept.
    /// </summary>
    Task<Result<AlertSilencePreview>> PreviewSilenceAsync(Guid alertId, AlertSilenceScope scope, string actorId, CancellationToken cancellationToken = default);
    Task<Result<AlertSilenceRecord>> CreateSilenceAsync(Guid alertId, AlertSilenceScope scope, string reason, DateTime expiresAt, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    Task<Result<AlertCaseRecord>> ResolveAsync(Guid alertId, AlertResolutionCode resolutionCode, string note, string actorId, long expectedVersion, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a Result with no value, so the only outcome is success or failure for the given
    /// alert and actor.
    /// </summary>
    Task<Result> AuthorizeBulkAsync(Guid alertId, string actorId, CancellationToken cancellationToken = default);
}
