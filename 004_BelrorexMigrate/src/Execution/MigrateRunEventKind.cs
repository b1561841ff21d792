namespace Belrorex.Migrate.Execution;

/// <summary>The kind of a <see cref="MigrateRunEvent"/>.</summary>
public enum MigrateRunEventKind
{
    /// <summary>The run started.</summary>
    Started,

    /// <summary>The run completed, with or without row failures.</summary>
    Completed,

    /// <summary>The run failed.</summary>
    Failed,

    /// <summary>The run was cancelled.</summary>
    Cancelled,
}
