namespace Belrorex.Bridge.Contracts;

/// <summary>Body of <c>POST /migrate/checkpoints/inspect</c>: the export output directory to inspect.</summary>
public sealed record MigrateCheckpointInspectionRequest
{
    /// <summary>Output directory of an export whose checkpoint state is inspected.</summary>
    public string OutputDirectory { get; init; } = string.Empty;
}
