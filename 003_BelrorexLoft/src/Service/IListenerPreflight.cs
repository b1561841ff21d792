/*
 * Contract for an async check of one configured source, with the outcome returned as a Result.
 */
using Belrorex.Core;
using Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Service;

public interface IListenerPreflight
{
    Task<Result> CheckAsync(SourceDefinition source, CancellationToken cancellationToken);
}
