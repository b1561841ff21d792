namespace Belrorex.Core.Application.Adapters;

/// <summary>
/// Runs a registered adapter by name.
/// </summary>
public interface IAdapterExecutionService
{
    /// <summary>Runs the adapter named <paramref name="adapterName"/> over <paramref name="input"/>.</summary>
    Task<Result<string>> ExecuteAsync(string adapterName, string input, CancellationToken cancellationToken = default);
}
