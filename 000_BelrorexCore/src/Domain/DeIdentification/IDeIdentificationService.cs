namespace Belrorex.Core.Domain.DeIdentification;

/// <summary>
/// Removes or pseudonymises the protected health information in HL7 v2 messages and in FHIR
/// resources (JSON).
/// </summary>
public interface IDeIdentificationService
{
    /// <summary>
    /// De-identifies a batch of messages under one run's options and counts what changed.
    /// </summary>
    Task<Result<DeIdentificationResult>> DeIdentifyMessagesAsync(
        IReadOnlyList<string> messages,
        DeIdentificationOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// De-identifies one message (HL7 v2 or a FHIR resource as JSON) within a shared context,
    /// so pseudonyms and date shifts stay the same across calls.
    /// </summary>
    Result<string> DeIdentifyMessage(string message, DeIdentificationContext context);
}
