using Xunit;

namespace Belrorex.Tests.Flock;

/// <summary>A fact that needs the PostgreSQL named by <c>BELROREX_TEST_POSTGRES</c>; skipped when the variable is not set.</summary>
public sealed class PostgresFactAttribute : FactAttribute
{
    public const string Variable = "BELROREX_TEST_POSTGRES";

    public PostgresFactAttribute()
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Variable)))
            Skip = $"{Variable} is not set (source .ci/postgres to start PostgreSQL and set it).";
    }
}

/// <summary>
/// The classes whose tests share the PostgreSQL database: run one after another, since Flock learns every table in the
/// database while the others create and drop theirs.
/// </summary>
[CollectionDefinition(Name)]
public sealed class PostgresCollection
{
    public const string Name = "postgres";
}
