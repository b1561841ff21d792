/*
 * Holds a salt fingerprint string together with an integer date shift in days.
 */
namespace Belrorex.Migrate.Execution;

public sealed record MigrateDeidentificationSummary(
    string SaltFingerprint,
    int DateShiftDays);
