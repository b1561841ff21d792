/*
 * Contract for listing, creating and deleting silence windows; deletion is by name and returns a
 * bool.
 */
namespace Belrorex.Loft.Services;

public interface ISilenceWindowService
{
    Task<IReadOnlyList<SilenceWindow>> ListAsync(CancellationToken ct = default);
    Task<SilenceWindow> CreateAsync(CreateSilenceRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(string name, CancellationToken ct = default);
}
