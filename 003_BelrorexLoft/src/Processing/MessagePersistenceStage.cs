/*
 * Persists a summary record for each processed message and, when validation failed, one record per
 * validation issue. Issue records are written only after the message record is saved successfully.
 * Repository failures are logged as warnings rather than thrown. When the factory has no
 * repository, nothing is written.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Data;

namespace Belrorex.Loft.Processing;

public sealed class MessagePersistenceStage : ILoftProcessingStage
{
    private readonly ILoftRepositoryFactory _repositoryFactory;
    private readonly ILogger<MessagePersistenceStage> _logger;

    public MessagePersistenceStage(
        ILoftRepositoryFactory repositoryFactory,
        ILogger<MessagePersistenceStage> logger)
    {
        _repositoryFactory = repositoryFactory ?? throw new ArgumentNullException(nameof(repositoryFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public LoftPipelinePhase Phase => LoftPipelinePhase.PostMetrics;

    public int Order => 150;

    public async Task ExecuteAsync(LoftProcessingContext context, CancellationToken cancellationToken)
    {
        // A null repository means persistence is unavailable, and the stage does nothing.
        var repository = _repositoryFactory.GetRepository();
        if (repository == null)
        {
            return;
        }

        var validation = context.Validation;

        // The record reuses context.MessageId, which links the issue records below to it.
        // ProcessingTimeMs is the stopwatch's elapsed time when this stage runs, truncated to int.
        var messageRecord = new MessageRecord
        {
            Id = context.MessageId,
            InterfaceId = Guid.Empty,
            FilePath = context.SourceLabel,
            MessageType = context.MessageType,
            ValidationStatus = validation.IsValid ? "passed" : "failed",
            ErrorCount = validation.ErrorCount,
            WarningCount = validation.WarningCount,
            ProcessingTimeMs = (int)context.Stopwatch.ElapsedMilliseconds,
            ReceivedAt = DateTime.UtcNow
        };

        var recordResult = await repository.RecordMessageAsync(messageRecord, cancellationToken);
        // On failure no issue records are attempted, and the error message is read on the
        // assumption that a failed result carries an Error.
        if (!recordResult.IsSuccess)
        {
            _logger.LogWarning("Failed to persist MessageRecord to repository: {Error}", recordResult.Error!.Message);
        }
        else if (!validation.IsValid && validation.Issues.Any())
        {
            // Every issue is written whatever its severity, including warnings, but only when the
            // message as a whole failed validation; each record gets a new Guid.
            var validationRecords = validation.Issues
                .Select(issue => new ValidationErrorRecord
                {
                    Id = Guid.NewGuid(),
                    MessageId = context.MessageId,
                    Severity = issue.Severity.ToString(),
                    Code = issue.RuleId,
                    Location = issue.Location,
                    Description = issue.Message,
                    CreatedAt = DateTime.UtcNow
                })
                .ToList();

            var errorsResult = await repository.RecordValidationErrorsAsync(validationRecords, cancellationToken);
            if (!errorsResult.IsSuccess)
            {
                _logger.LogWarning("Failed to persist ValidationErrorRecords: {Error}", errorsResult.Error!.Message);
            }
        }
    }
}
