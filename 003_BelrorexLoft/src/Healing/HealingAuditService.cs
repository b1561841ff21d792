/*
 * Writes healing-rule audit events and reads them back through the injected review repository.
 * LogAsync builds each record itself, with a new id and the current UTC time; QueryAsync hands the
 * query to the repository unchanged.
 */
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

public sealed class HealingAuditService : IHealingAuditService
{
    private readonly IHealingReviewRepository _repository;

    public HealingAuditService(IHealingReviewRepository repository)
    {
        _repository = repository;
    }

    public async Task LogAsync(string ruleId, string interfaceId, string action, string? actor = null, string? reason = null, string? detailsJson = null, CancellationToken ct = default)
    {
        // The "N" format gives a 32-character hex id with no hyphens, and the timestamp is UTC,
        // not local time.
        var record = new HealingAuditRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            RuleId = ruleId,
            InterfaceId = interfaceId,
            Action = action,
            Actor = actor,
            Timestamp = DateTime.UtcNow,
            DetailsJson = detailsJson,
            Reason = reason
        };
        await _repository.InsertAuditAsync(record, ct);
    }

    public Task<IReadOnlyList<HealingAuditRecord>> QueryAsync(HealingAuditQuery query, CancellationToken ct = default)
    {
        return _repository.QueryAuditAsync(query, ct);
    }
}
