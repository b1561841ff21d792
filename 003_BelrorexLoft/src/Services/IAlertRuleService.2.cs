/*
 * Contract for named alert rules: list them all, fetch, create or delete one by name, and reload
 * the rules from configuration.
 */
namespace Belrorex.Loft.Services;

public interface IAlertRuleService
{
    Task<IReadOnlyList<AlertRuleInfo>> ListAsync(CancellationToken ct = default);
    Task<AlertRuleInfo> GetAsync(string name, CancellationToken ct = default);
    Task<AlertRuleInfo> CreateAsync(CreateAlertRuleRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(string name, CancellationToken ct = default);
    Task ReloadFromConfigAsync(CancellationToken ct = default);
}
