namespace Belrorex.Core.Infrastructure.Sql;

/// <summary>What a written SQL script holds.</summary>
public sealed record SqlScriptSummary
{
    /// <summary>Where the script was published; null until it is placed on disk.</summary>
    public string? OutputPath { get; init; }

    /// <summary>SHA-256 fingerprints by file path.</summary>
    public IReadOnlyDictionary<string, string> SourceFingerprints { get; init; } = new Dictionary<string, string>();

    /// <summary>Rows inserted per table name.</summary>
    public IReadOnlyDictionary<string, long> RowsPerTable { get; init; } = new Dictionary<string, long>();

    /// <summary>The order the tables are loaded in: every referenced table before the tables that reference it.</summary>
    public IReadOnlyList<string> TableOrder { get; init; } = [];
}
