/*
 * Contract for listing, creating and deleting silence windows by name; there is no lookup of a
 * single window.
 */
namespace Belrorex.Loft.Services;

// -- Interface --

public interface ISilenceWindowService
{
    Task<IReadOnlyList<SilenceWindow>> ListAsync(CancellationToken ct = default);
    Task<SilenceWindow> CreateAsync(CreateSilenceRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(string name, CancellationToken ct = default);
}
