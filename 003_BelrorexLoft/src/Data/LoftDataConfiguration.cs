namespace Belrorex.Loft.Data;

using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Npgsql;

/// <summary>
/// Settings for the Loft data store: backend connection, retention windows and migrations.
/// </summary>
public record LoftDataConfiguration {
    /// <summary>
    /// Connection string for the PostgreSQL backend.
    /// Example: "Host=localhost;Port=5432;Database=loft;Username=loft;Password=&lt;password&gt;".
    /// </summary>
    public string? PostgresConnectionString { get; init; }

    /// <summary>
    /// Path to the SQLite database file.
    /// Example: "./loft.db".
    /// </summary>
    public string? SqliteDbPath { get; init; }

    /// <summary>
    /// Retention window for raw data messages.
    /// Default: 7.0 days.
    /// </summary>
    public TimeSpan MessageRetention { get; init; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Retention window for per-minute metrics.
    /// Default: 30.0 days.
    /// </summary>
    public TimeSpan MinuteMetricsRetention { get; init; } = TimeSpan.FromDays(30);

    /// <summary>Whether to run DbUp migrations on startup. Default true.</summary>
    public bool RunMigrationsOnStartup { get; init; } = true;
}
