/*
 * Declares patient-trace, sequence-gap and latency queries, each async and wrapped in
 * Belrorex.Core.Result, plus a synchronous read of the expected sequences.
 */
using Belrorex.Loft.Data;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Correlation;

public interface ICorrelationEngine
{
    Task<Belrorex.Core.Result<PatientTrace>> TracePatientAsync(
        PatientTraceQuery query, CancellationToken ct = default);

    Task<Belrorex.Core.Result<IReadOnlyList<SequenceGap>>> DetectGapsAsync(
        GapDetectionQuery query, CancellationToken ct = default);

    Task<Belrorex.Core.Result<IReadOnlyList<LatencyMeasurement>>> MeasureLatencyAsync(
        LatencyQuery query, CancellationToken ct = default);

    IReadOnlyList<ExpectedSequence> GetExpectedSequences();
}
