/*
 * Contract that asynchronously builds one digest report on request, with an optional cancellation
 * token.
 */
namespace Belrorex.Loft.Alerts;

public interface IDailyDigestService
{
    Task<DigestReport> GenerateDigestAsync(CancellationToken cancellationToken = default);
}
