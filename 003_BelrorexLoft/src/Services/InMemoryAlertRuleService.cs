/*
 * Keeps alert rules in a concurrent dictionary inside the process, keyed by rule name, with no
 * persistence. CreateAsync copies a CreateAlertRuleRequest into a new AlertRuleInfo whose state is
 * "Normal" and whose creation time is the current UTC time. Every method finishes synchronously
 * and ignores its cancellation token.
 */
using System.Collections.Concurrent;

namespace Belrorex.Loft.Services;

// -- DTOs --

public record CreateAlertRuleRequest
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public string? Description { get; init; }
    public string? InterfaceId { get; init; }
    public string? PartnerId { get; init; }
    public string? Condition { get; init; }
    /// <summary>
    /// Rules start enabled unless the request sets this to false.
    /// </summary>
    public bool Enabled { get; init; } = true;
}

public class InMemoryAlertRuleService : IAlertRuleService
{
    /// <summary>
    /// Uses the default ordinal string comparison, so names that differ only in case are separate
    /// rules.
    /// </summary>
    private readonly ConcurrentDictionary<string, AlertRuleInfo> _rules = new();

    public Task<IReadOnlyList<AlertRuleInfo>> ListAsync(CancellationToken ct = default)
    {
        // ToList takes a snapshot, so a returned list does not change when rules are later added
        // or removed.
        return Task.FromResult<IReadOnlyList<AlertRuleInfo>>(
            _rules.Values.OrderBy(r => r.Name).ToList());
    }

    public Task<AlertRuleInfo?> GetAsync(string name, CancellationToken ct = default)
    {
        _rules.TryGetValue(name, out var rule);
        return Task.FromResult(rule);
    }

    public Task<AlertRuleInfo> CreateAsync(CreateAlertRuleRequest request, CancellationToken ct = default)
    {
        var rule = new AlertRuleInfo
        {
            Name = request.Name,
            Type = request.Type,
            Description = request.Description,
            InterfaceId = request.InterfaceId,
            PartnerId = request.PartnerId,
            Condition = request.Condition,
            Enabled = request.Enabled,
            State = "Normal",
            CreatedAt = DateTime.UtcNow
        };

        // Indexer assignment replaces any rule with the same name instead of failing. The
        // replacement resets State to "Normal" and CreatedAt to now.
        _rules[rule.Name] = rule;
        return Task.FromResult(rule);
    }

    public Task<bool> DeleteAsync(string name, CancellationToken ct = default)
    {
        return Task.FromResult(_rules.TryRemove(name, out _));
    }

    public Task ReloadFromConfigAsync(CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }
}
