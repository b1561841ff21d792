/*
 * Declares extraction of a correlation key from one ingested message, its id and a spec.
 */
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Correlation;

public interface ICorrelationKeyExtractor
{
    CorrelationKey Extract(IngestedMessage message, Guid messageId, CorrelationKeySpec spec);
}
