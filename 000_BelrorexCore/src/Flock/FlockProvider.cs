using Belrorex.Core;

namespace Belrorex.Flock;

/// <summary>
/// The database providers Flock can connect to, learn from and seed. Only PostgreSQL is served;
/// a blank provider means PostgreSQL, as the endpoints' defaults do.
/// </summary>
public static class FlockProvider
{
    /// <summary>The PostgreSQL provider name.</summary>
    public const string Postgres = "postgres";

    /// <summary>
    /// The canonical provider name for <paramref name="provider"/> (<c>postgres</c>, <c>postgresql</c>,
    /// <c>pg</c> and <c>npgsql</c> all name PostgreSQL), or a failure naming the unsupported provider.
    /// </summary>
    public static Result<string> Normalize(string? provider)
    {
        if (string.IsNullOrWhiteSpace(provider))
            return Result<string>.Success(Postgres);

        return provider.Trim().ToLowerInvariant() switch
        {
            "postgres" or "postgresql" or "pg" or "npgsql" => Result<string>.Success(Postgres),
            _ => Result<string>.Failure(Error.Create("UNSUPPORTED_PROVIDER", $"Provider '{provider}' is not supported; use '{Postgres}'.")),
        };
    }
}
