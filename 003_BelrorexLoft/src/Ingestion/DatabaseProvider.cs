/*
 * Enumerates two database providers: SQL Server and PostgreSQL.
 */
namespace Belrorex.Loft.Ingestion;

public enum DatabaseProvider
{
    SqlServer,
    PostgreSql
}
