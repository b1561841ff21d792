namespace Belrorex.Core.Infrastructure.Sql;

/// <summary>The logical type of a script column, rendered per <see cref="SqlDialect"/>.</summary>
public enum SqlColumnType
{
    /// <summary>Character data.</summary>
    Text,

    /// <summary>An instant with its UTC offset.</summary>
    Timestamp,

    /// <summary>A JSON document.</summary>
    Json,
}
