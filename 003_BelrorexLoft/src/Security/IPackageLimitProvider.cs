namespace Belrorex.Loft.Security;

/// <summary>
/// Per-package limits (caps such as messages a day), read from the limit store. The store is the
/// only source of caps: there is no built-in fallback.
/// </summary>
public interface IPackageLimitProvider
{
    /// <summary>Every limit of the package, by limit key.</summary>
    Task<IReadOnlyDictionary<string, long>> GetLimitsAsync(string packageId, CancellationToken ct = default);

    /// <summary>One limit of the package, or null when the store holds none.</summary>
    Task<long?> GetLimitAsync(string packageId, string limitKey, CancellationToken ct = default);
}
