/*
 * Immutable records carrying one recorded migration loss and the inputs of an analysis run.
 */
using System.Collections.Generic;

namespace Belrorex.Migrate.Analysis;

public sealed record MigrateLossItem(
    string Category,
    string Disposition,
    string Rationale);

/// <summary>
/// Record equality compares the Resources list by reference, not item by item.
/// </summary>
public sealed record MigrateAnalystContext(
    string Source,
    string OutputDirectory,
    IReadOnlyList<string> Resources,
    string SourceAdapter);
