using Belrorex.Core;

namespace Belrorex.Migrate.Sql;

/// <summary>Turns a completed bulk export into a dependency-ordered SQL staging load script.</summary>
public interface ISqlIngressEmitter
{
    /// <summary>Writes the script for the export and reconciles it against the export's files.</summary>
    Task<Result<SqlIngressResult>> EmitAsync(SqlIngressRequest request, CancellationToken cancellationToken);
}
