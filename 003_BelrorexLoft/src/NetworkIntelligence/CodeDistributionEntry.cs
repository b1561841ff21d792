/*
 * Carries one code with its occurrence count and percentage share.
 */
using System.Text.Json;

namespace Belrorex.Loft.NetworkIntelligence;

public sealed record class CodeDistributionEntry(
    string Code,
    int OccurrenceCount,
    double SharePercent);
