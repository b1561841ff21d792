/*
 * Contract for managing alert rules, each identified by name: list, look up, create, delete and
 * reload from configuration. Every call is asynchronous and takes an optional cancellation token.
 */
namespace Belrorex.Loft.Services;

// -- Interfaces --

/// <summary>
/// CRUD for alert rules.
/// </summary>
public interface IAlertRuleService
{
    Task<IReadOnlyList<AlertRuleInfo>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// A null result means no rule has the given name.
    /// </summary>
    Task<AlertRuleInfo?> GetAsync(string name, CancellationToken ct = default);
    Task<AlertRuleInfo> CreateAsync(CreateAlertRuleRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(string name, CancellationToken ct = default);
    Task ReloadFromConfigAsync(CancellationToken ct = default);
}
