namespace Belrorex.Core.Infrastructure.Sql;

/// <summary>How an <see cref="ISqlScriptWriter"/> renders a script.</summary>
public sealed record SqlScriptOptions
{
    /// <summary>The dialect of the script.</summary>
    public SqlDialect Dialect { get; init; }

    /// <summary>Rows per <c>INSERT</c> statement.</summary>
    public int BatchSize { get; init; } = 1000;

    /// <summary>When true the whole load runs in one transaction.</summary>
    public bool WrapInTransaction { get; init; }

    /// <summary>When true the script starts with <c>CREATE TABLE</c> statements.</summary>
    public bool IncludeDdl { get; init; }

    /// <summary>Lines written as SQL comments at the top of the script.</summary>
    public IReadOnlyList<string> HeaderComments { get; init; } = [];
}
