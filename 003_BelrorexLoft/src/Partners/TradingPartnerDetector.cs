using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Partners;

/// <summary>
/// Automatically detects and creates trading partner records from inbound message headers.
/// Runs post-ingestion to enrich messages with partner identity.
/// </summary>
public class TradingPartnerDetector : ITradingPartnerDetector
{
    private readonly ITradingPartnerRepository _repository;
    private readonly ILogger<TradingPartnerDetector> _logger;

    /// <summary>Serialises find-or-create, so messages processed at once from one sender share one partner.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public TradingPartnerDetector(
        ITradingPartnerRepository repository,
        ILogger<TradingPartnerDetector> logger)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Detect trading partner from an inbound message and create/update the partner record.
    /// </summary>
    public async Task<TradingPartner?> DetectOrCreateAsync(
        IngestedMessage message,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return await DetectOrCreateLockedAsync(message, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<TradingPartner?> DetectOrCreateLockedAsync(
        IngestedMessage message,
        CancellationToken ct)
    {
        // Extract sending app and facility from HL7v2 MSH segment
        var mshFields = ExtractMshFields(message.RawContent);
        if (mshFields == null)
        {
            _logger.LogDebug("Message from {Interface} is not HL7v2, skipping partner detection",
                message.InterfaceId);
            return null;
        }

        // The caller guarantees sendingApp and sendingFac are non-null. ExtractMshFields returns
        // null otherwise, so partner lookup and the generated name never see a missing sender.
        var (sendingApp, sendingFac, receivingApp, receivingFac) = mshFields.Value;

        // Check if partner already exists (by MSH.3 + MSH.4)
        var existing = await _repository.FindBySendingFieldsAsync(sendingApp, sendingFac, ct);

        // Partners are keyed only on MSH.3 and MSH.4. Receiving fields are stored on creation but
        // never used to match or update an existing partner.
        if (existing != null)
        {
            // Partner exists — ensure this interface is mapped
            if (!existing.InterfaceIds.Contains(message.InterfaceId))
            {
                // Add this interface to the partner's mapping
                var interfaceIds = existing.InterfaceIds.ToList();
                // The new list is built from a copy because the existing record's list is exposed
                // read-only. The record is replaced through a 'with' copy rather than mutated.
                interfaceIds.Add(message.InterfaceId);

                var updated = existing with
                {
                    InterfaceIds = interfaceIds.AsReadOnly(),
                    UpdatedAt = DateTimeOffset.UtcNow
                };

                await _repository.UpdateAsync(updated, ct);
                _logger.LogInformation(
                    "Added interface {Interface} to trading partner {Partner}",
                    message.InterfaceId, existing.Name);

                return updated;
            }

            return existing;
        }

        // New partner — auto-create
        var newPartner = new TradingPartner
        {
            Id = Guid.NewGuid(),
            Name = $"{sendingApp} @ {sendingFac}",
            SendingApplication = sendingApp,
            SendingFacility = sendingFac,
            ReceivingApplication = receivingApp,
            ReceivingFacility = receivingFac,
            InterfaceIds = new[] { message.InterfaceId },
            AutoDetected = true,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        await _repository.CreateAsync(newPartner, ct);

        _logger.LogInformation(
            "Auto-detected new trading partner: {Partner} (MSH.3={SendingApp}, MSH.4={SendingFac})",
            newPartner.Name, sendingApp, sendingFac);

        return newPartner;
    }

    /// <summary>
    /// Match a message to a partner by MSH.3 + MSH.4 without creating.
    /// Used when a message arrives and we need to find who sent it.
    /// </summary>
    public async Task<TradingPartner?> FindByMshFieldsAsync(
        string? sendingApp,
        string? sendingFacility,
        string? receivingApp,
        string? receivingFacility,
        CancellationToken ct)
    {
        // The receiving arguments are accepted but ignored. Matching depends only on the sending
        // pair.
        return await _repository.FindBySendingFieldsAsync(sendingApp, sendingFacility, ct);
    }

    /// <summary>
    /// Extract MSH fields from raw HL7v2 content.
    /// Returns null if the message doesn't start with MSH (not v2).
    /// </summary>
    private static (string? SendingApp, string? SendingFac, string? ReceivingApp, string? ReceivingFac)?
        ExtractMshFields(string content)
    {
        var trimmed = content.TrimStart();
        if (!trimmed.StartsWith("MSH|"))
            return null;

        // MSH starts with the field separator, then the encoding chars, then fields separated by |
        // MSH|^~\&|SendingApp|SendingFac|ReceivingApp|ReceivingFac|...
        // Field numbering: MSH.1 = |, MSH.2 = ^~\&, MSH.3 = SendingApp, etc.
        try
        {
            // Only the first MSH line found after splitting on CR or LF is read. A batch holding
            // several MSH segments is attributed to the first one's sender.
            var mshLine = trimmed.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                 .FirstOrDefault(l => l.StartsWith("MSH|"));

            if (mshLine == null)
                return null;

            // Splitting on the literal '|' shifts every index down by one from the MSH numbering,
            // because MSH.1 is the separator itself. So fields[2] is MSH.3. A message that
            // declares a different field separator yields no usable fields here.
            var fields = mshLine.Split('|');
            // fields[0]="MSH", fields[1]="^~\&", fields[2]=SendingApp, fields[3]=SendingFac,
            // fields[4]=ReceivingApp, fields[5]=ReceivingFac

            var sendingApp = fields.Length > 2 ? NullIfEmpty(fields[2]) : null;
            var sendingFac = fields.Length > 3 ? NullIfEmpty(fields[3]) : null;
            var receivingApp = fields.Length > 4 ? NullIfEmpty(fields[4]) : null;
            var receivingFac = fields.Length > 5 ? NullIfEmpty(fields[5]) : null;

            // Must have both sending app and sending facility to be useful
            if (sendingApp == null || sendingFac == null)
                return null;

            return (sendingApp, sendingFac, receivingApp, receivingFac);
        }
        catch
        {
            // Any parsing exception is treated the same as a non-HL7v2 message, so detection is
            // skipped rather than failing ingestion.
            return null;
        }
    }

    /// <summary>
    /// Return null if the string is empty or whitespace, trimmed otherwise.
    /// HL7v2 uses empty fields for unknown/unspecified values.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        // Values are trimmed before storage and lookup, so " APP " and "APP" map to the same
        // partner.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
