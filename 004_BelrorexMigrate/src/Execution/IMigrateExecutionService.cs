namespace Belrorex.Migrate.Execution;

/// <summary>View descriptor for display.</summary>
public sealed record MigrateViewDescriptor(
    string Name,
    string FhirType,
    bool Polymorphic,
    string? Note);

/// <summary>Result of a read-only connection test.</summary>
public sealed record MigrateConnectionTestResult(
    string Kind,
    bool Reachable,
    string? Error);

/// <summary>Checkpoint inspection result.</summary>
public sealed record MigrateCheckpointInspection(
    bool Exists,
    string OutputDirectory);
