/*
 * Converts a seed run's summary into API response contracts. The same summary.Output becomes
 * Message for a real seed and Sql for a dry run. Both responses share the table row counts and
 * foreign-key integrity lists, which two private helpers copy field by field from summary.Proof.
 */
using Belrorex.Bridge.Contracts;
using Belrorex.Flock.Output;

namespace Belrorex.Bridge.Endpoints;

internal static class FlockSeedMapper
{
    public static FlockSeedResponse ToSeedResponse(SeedSummary summary)
    {
        return new FlockSeedResponse
        {
            Message = summary.Output,
            TableRowCounts = Rows(summary.Proof),
            FkIntegrity = Fks(summary.Proof),
        };
    }

    public static FlockSeedDryRunResponse ToDryRunResponse(SeedSummary summary)
    {
        return new FlockSeedDryRunResponse
        {
            Sql = summary.Output,
            TableRowCounts = Rows(summary.Proof),
            FkIntegrity = Fks(summary.Proof),
        };
    }

    private static IReadOnlyList<FlockTableRowCount> Rows(SeedProof proof)
    {
        // ToList materializes the projection, so the response holds a concrete list instead of a
        // deferred Select over the proof's sequence.
        return proof.TableRowCounts.Select(t => new FlockTableRowCount
        {
            TableName = t.TableName,
            Rows = t.Rows,
        }).ToList();
    }

    private static IReadOnlyList<FlockFkIntegrity> Fks(SeedProof proof)
    {
        // Each integrity entry keeps both Passed and ViolationCount as given by the proof; nothing
        // here recomputes one from the other.
        return proof.FkIntegrity.Select(f => new FlockFkIntegrity
        {
            ConstraintName = f.ConstraintName,
            FromTable = f.FromTable,
            ToTable = f.ToTable,
            Passed = f.Passed,
            ViolationCount = f.ViolationCount,
        }).ToList();
    }
}
