namespace Belrorex.Core.Infrastructure.Sql;

/// <summary>The SQL dialect a generated script is written in.</summary>
public enum SqlDialect
{
    /// <summary>PostgreSQL: double-quoted identifiers, <c>jsonb</c> and <c>timestamptz</c>.</summary>
    PostgreSql,

    /// <summary>SQL Server: bracketed identifiers, <c>nvarchar</c> and <c>datetimeoffset</c>.</summary>
    SqlServer,
}
